/*
 * Interop declarations for the COM+ application-data interface and the structures it returns. The
 * structures use sequential layout with 4-byte packing, so Marshal.SizeOf matches the element
 * stride used when walking the returned arrays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace COMSVCSLib
{
	[StructLayout(LayoutKind.Sequential, Pack=4), TypeIdentifier("2a005c00-a5de-11cf-9e66-00aa00a3f464", "COMSVCSLib.CAppStatistics")]
	public struct CAppStatistics
	{
		/// <summary>
		/// These four counters are embedded by value at the end of each appData.
		/// </summary>
		public uint m_cTotalCalls;
		public uint m_cTotalInstances;
		public uint m_cTotalClasses;
		public uint m_cCallsPerSecond;
	}

	[StructLayout(LayoutKind.Sequential, Pack=4), TypeIdentifier("2a005c00-a5de-11cf-9e66-00aa00a3f464", "COMSVCSLib.CLSIDDATA")]
	public struct CLSIDDATA
	{
		/// <summary>
		/// The 16-byte Guid is followed by seven uints, for 44 bytes per element.
		/// </summary>
		public Guid m_clsid;
		public uint m_cReferences;
		public uint m_cBound;
		public uint m_cPooled;
		public uint m_cInCall;
		public uint m_dwRespTime;
		public uint m_cCallsCompleted;
		public uint m_cCallsFailed;
	}

	[ComImport, Guid("BACEDF4D-74AB-11D0-B162-00AA00BA3258"), TypeIdentifier]
	public interface COMEvents
	{
		/// <summary>
		/// GetProcessID is the fifth slot after IDispatch, so the four members before it are
		/// declared to keep it there.
		/// </summary>
		string PackageName { [MethodImpl(MethodImplOptions.InternalCall)] get; }
		string PackageGuid { [MethodImpl(MethodImplOptions.InternalCall)] get; }
		[MethodImpl(MethodImplOptions.InternalCall)]
		void PostEvent([In, MarshalAs(UnmanagedType.Struct)] ref object vEvent);
		bool FireEvents { [MethodImpl(MethodImplOptions.InternalCall)] get; }
		[MethodImpl(MethodImplOptions.InternalCall)]
		int GetProcessID();
	}

	[ComImport, Guid("B60040E0-BCF3-11D1-861D-0080C729264D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
	public interface IGetAppData
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetApps(out uint nApps, [Out] IntPtr aAppData);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetAppData([In] uint idApp, out uint nCLSIDs, [Out] IntPtr aAppData);
	}

	[ComImport, Guid("4B2E958C-0393-11D1-B1AB-00AA00BA3258"), TypeIdentifier]
	public interface MtsGrp
	{
		int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
		/// <summary>
		/// Hands back the events object of one running package as an IUnknown.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Item([In] int lIndex, [MarshalAs(UnmanagedType.IUnknown)] out object ppUnkDispatcher);
	}

	[StructLayout(LayoutKind.Sequential, Pack=4), TypeIdentifier("2a005c00-a5de-11cf-9e66-00aa00a3f464", "COMSVCSLib.appData")]
	public struct appData
	{
		public uint m_idApp;
		/// <summary>
		/// A fixed-length inline buffer of 40 elements, which keeps appData a constant size for
		/// stride arithmetic.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=40, ArraySubType=(UnmanagedType)80)]
		public ushort[] m_szAppGuid;
		public uint m_dwAppProcessId;
		public CAppStatistics m_AppStatistics;
	}
}
