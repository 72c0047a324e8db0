/*
 * Asks the COM+ tracking object for each running application, then for the components that
 * application hosts. It prints their statistics and builds one COMPlusObject per component. The
 * native arrays that come back are read element by element, using pointer arithmetic over
 * marshalled struct sizes, and then freed with FreeCoTaskMem. The package name is found by
 * scanning MtsGrp for an item with the same process ID. The component name is the ProgID
 * registered for the CLSID.
 */
using COMSVCSLib;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace SelnoNia
{
    public class CSMonitor
    {
        /// <summary>
        /// Marked unsafe because the addresses of local pointer variables are passed to the
        /// interface, which fills them with the addresses of the arrays it allocates.
        /// </summary>
        public unsafe static ArrayList GetData()
        {
            ArrayList objects = new ArrayList();
            // ------------------------------------------
            // Here we create an instance of the IGetAppData interface
            // using the CLSID for the GetAppDataClass object 
            Type	classType = Type.GetTypeFromCLSID(new Guid("ecabafb9-7f19-11d2-978e-0000f8757e2a"));

            IGetAppData						iGetAppData = (IGetAppData)Activator.CreateInstance(classType);
            uint							nApps;
            // GetApps stores the address of its returned array here, which is why the next call
            // passes &ptrApps rather than the value.
            IntPtr							ptrApps = new IntPtr();

            // ------------------------------------------
            // Get the list of Component Services Applications.
            // The IGetAppData::GetApps method will return an array of 
            // structures representing the Applications available through
            // Component Services. 
            //
            // For every MTS or COM+ application, the GetAppData object 
            // maintains an application structure which is returned
            // via the IGetAppData::GetApps method
            iGetAppData.GetApps(out nApps, new IntPtr(&ptrApps));

            // ------------------------------------------
            // Iterate through the list of launched applications
            int	nSizeOfAppData = Marshal.SizeOf(typeof(appData));

            
            for (int i = 0; i < nApps; i++)
            {
                // Element i lies at the base address plus i times the marshalled struct size. It
                // is copied into a managed appData before it is used.
                appData appinfo = (appData)Marshal.PtrToStructure(new IntPtr(ptrApps.ToInt64() + i*nSizeOfAppData), typeof(appData));

                Console.Write("ID={0}", appinfo.m_idApp);
                Console.Write(", PID={0}", appinfo.m_dwAppProcessId);
                Console.WriteLine();

                Console.Write("Calls/Sec={0}", appinfo.m_AppStatistics.m_cCallsPerSecond);
                Console.Write(", Total Calls={0}", appinfo.m_AppStatistics.m_cTotalCalls);
                Console.Write(", Class Count={0}", appinfo.m_AppStatistics.m_cTotalClasses);
                Console.Write(", Instnc Count={0}", appinfo.m_AppStatistics.m_cTotalInstances);
                Console.WriteLine();

                // Now grab all the components hosted by this application
                uint nCLSIDs;
                IntPtr ptrCLSIDs;
                // Uses the same out-pointer pattern as GetApps, keyed by the application ID just
                // read, and returns that application's component array.
                iGetAppData.GetAppData(appinfo.m_idApp, out nCLSIDs, new IntPtr(&ptrCLSIDs));
                int nSizeOfCLSIDData = Marshal.SizeOf(typeof(CLSIDDATA));
                for (int j = 0; j < nCLSIDs; j++)
                {
                     // CLSIDDATA marshals to 44 bytes, so the component at j = 2 is read from
                     // ptrCLSIDs + 88.
                     CLSIDDATA clsidinfo = (CLSIDDATA)Marshal.PtrToStructure(new IntPtr(ptrCLSIDs.ToInt64() + j*nSizeOfCLSIDData), typeof(CLSIDDATA));

                     Console.WriteLine("\tCLSID={0}", clsidinfo.m_clsid.ToString());
                     Console.Write("\tBound={0}", clsidinfo.m_cBound);
                     Console.Write(", References={0}", clsidinfo.m_cReferences);
                     Console.Write(", Pooled={0}", clsidinfo.m_cPooled);
                     Console.WriteLine();
                  
                     Console.Write("\tCallsCompleted={0}", clsidinfo.m_cCallsCompleted);
                     Console.Write(", CallsFailed={0}", clsidinfo.m_cCallsFailed);
                     Console.Write(", InCall={0}", clsidinfo.m_cInCall);
                     Console.Write(", RespTime={0}", clsidinfo.m_dwRespTime);
                     Console.WriteLine();
                     Console.WriteLine();
                  
                     // Each component costs two lookups: a scan of MtsGrp by process ID and a
                     // registry read by CLSID. Both return "UNKNOWN" when nothing is found.
                     objects.Add(new COMPlusObject(GetPackageNameByPID(appinfo.m_dwAppProcessId),GetComponentNameByCLSID(clsidinfo.m_clsid.ToString()),appinfo.m_dwAppProcessId,clsidinfo.m_dwRespTime,clsidinfo.m_cBound));
                  
                 }
                // The component array is freed only after every element has been copied into a
                // managed struct. Freeing it earlier would leave PtrToStructure reading released
                // memory.
                Marshal.FreeCoTaskMem(ptrCLSIDs);
            }
            // The application array must stay alive until the loop ends, because every appinfo is
            // read from it.
            Marshal.FreeCoTaskMem(ptrApps);
            Marshal.ReleaseComObject(iGetAppData);

            return objects;
         }

        /// <summary>
        /// Creates a new MtsGrp on every call and walks its items by index until one reports the
        /// requested process ID. That item's PackageName is returned, or "UNKNOWN" if no item
        /// matches.
        /// </summary>
        private static string GetPackageNameByPID(uint PID) {
            string packageName = "";
            MtsGrp grp = null;
            Type type = Type.GetTypeFromCLSID(new Guid("4B2E958D-0393-11D1-B1AB-00AA00BA3258"));
            object objGrp = Activator.CreateInstance(type);
            grp = (MtsGrp)objGrp;
            
            object e=null;
            COMEvents events=null;
            
            for (int i = 0; i < grp.Count; i++) {
              
              grp.Item(i, out e);
              events=(COMEvents)e;
                // The first match wins: the item and the group are released, and its package name
                // is returned.
                if (events.GetProcessID()==PID) {
                    packageName = events.PackageName;
                    Marshal.ReleaseComObject(events);
                    Marshal.ReleaseComObject(objGrp);
                    return packageName;
                }
              // Non-matching items are released before the next index is fetched.
              Marshal.ReleaseComObject(e);
              e = null;
              Marshal.ReleaseComObject(events);
              events = null;
            }
            Marshal.ReleaseComObject(objGrp);
            objGrp = null;
            
            return "UNKNOWN";
        }

        /// <summary>
        /// Reads the default value of the ProgID subkey under HKEY_CLASSES_ROOT\CLSID. The result
        /// is "UNKNOWN" if either the key or the value is missing.
        /// </summary>
        private static string GetComponentNameByCLSID(string CLSID) {
            string componentName = "";

            RegistryKey regKey = Registry.ClassesRoot;
            // Guid.ToString yields the form without braces, so braces are added here to match the
            // registry key name.
            regKey = regKey.OpenSubKey("CLSID\\{" + CLSID + "}\\ProgID");

            object value = regKey == null ? null : regKey.GetValue("");
            if (regKey != null)
                regKey.Close();
            if (value == null)
                componentName = "UNKNOWN";
            else
                componentName = value.ToString();
            
            return componentName;
        }
    }

    /// <summary>
    /// Holds one component's record with the fields that Program serializes. Objects holds the
    /// component's bound count, and ResponseTime holds its m_dwRespTime.
    /// </summary>
    public class COMPlusObject {
        public string PackageName;
        public string ComponentName;
        public uint PID;
        public uint ResponseTime;
        public uint Objects;
        public COMPlusObject() { }
        public COMPlusObject(string _packageName,string _componentName,uint _pid,uint _responseTime,uint _objects) {
            PackageName=_packageName;
            ComponentName=_componentName;
            PID=_pid;
            ResponseTime=_responseTime;
            Objects=_objects;
        }
    }
}
