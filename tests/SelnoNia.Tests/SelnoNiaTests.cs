/*
 * Runs SelnoNia against the COM+ stand-in that stubs/env.sh builds and points Mono at: the example
 * data and registry of stubs/example, or data that a test writes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SelnoNia.Tests
{
    public class SelnoNiaTests : IDisposable
    {
        /// <summary>
        /// Read once when the class is first used, before any test calls UseData, so each
        /// constructor can point the variable back at the example data.
        /// </summary>
        static readonly string Example = Environment.GetEnvironmentVariable("COMSVCS_DATA");
        /// <summary>
        /// Each test gets its own instance and so its own empty temp folder, which also serves as
        /// the working directory.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string cwd = Environment.CurrentDirectory;
        readonly StringWriter console = new StringWriter();

        public SelnoNiaTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            Console.SetOut(console);
            // The environment variable is process-wide, so a value left by an earlier test's
            // UseData would otherwise leak into this one.
            Environment.SetEnvironmentVariable("COMSVCS_DATA", Example);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Must run before RunProgram or GetData, which read the file named by COMSVCS_DATA.
        /// </summary>
        void UseData(string text)
        {
            File.WriteAllText(Path.Combine(dir, "complus.txt"), text);
            Environment.SetEnvironmentVariable("COMSVCS_DATA", Path.Combine(dir, "complus.txt"));
        }

        string RunProgram(bool makeFolder = true)
        {
            // On Mono under Unix "C:/programData/..." is not rooted, so Path.Combine places it
            // inside dir; the test reads the output from there.
            string folder = Path.Combine(dir, "C:/programData/quanevex3/CS"), path = Path.Combine(folder, "CSData.json");
            if (makeFolder)
                Directory.CreateDirectory(folder);
            typeof(CSMonitor).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            // Null means no file was written, which the missing-folder test relies on.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void ProgramWritesEveryComponentAsJson()
        {
            Assert.Equal("[{\"name\":\"Orders.Processor\",\"package\":\"Order Processing\",\"pid\":4120,\"responseTime\":15,\"objects\":3},"
                + "{\"name\":\"UNKNOWN\",\"package\":\"Order Processing\",\"pid\":4120,\"responseTime\":8,\"objects\":1},"
                + "{\"name\":\"Billing.Invoice\",\"package\":\"Billing\",\"pid\":5308,\"responseTime\":42,\"objects\":1}]", RunProgram());
        }

        [Fact]
        public void ProgramWritesEmptyArrayWhenNoComponentRuns()
        {
            UseData("7 900 0 0 0 0 Idle\n");
            Assert.Equal("[]", RunProgram());
        }

        [Fact]
        public void ProgramPrintsErrorWhenOutputFolderIsMissing()
        {
            Assert.Null(RunProgram(makeFolder: false));
            Assert.Contains("Error occured: System.IO.DirectoryNotFoundException", console.ToString());
        }

        [Fact]
        public void GetDataPrintsStatisticsAndReturnsOneRecordPerComponent()
        {
            // Trace via the assertion: "3 77 1000 20 2 5" give ID, PID, Total Calls, Instnc Count,
            // Class Count and Calls/Sec, and the tab line's numbers give References, Bound,
            // Pooled, InCall, RespTime, CallsCompleted and CallsFailed.
            UseData("3 77 1000 20 2 5 Sales\n\t0a0b0c0d-1111-2222-3333-444455556666 9 8 7 6 5 4 3\n");
            var record = (COMPlusObject)CSMonitor.GetData().Cast<object>().Single();
            Assert.Equal("ID=3, PID=77\nCalls/Sec=5, Total Calls=1000, Class Count=2, Instnc Count=20\n"
                + "\tCLSID=0a0b0c0d-1111-2222-3333-444455556666\n\tBound=8, References=9, Pooled=7\n"
                + "\tCallsCompleted=4, CallsFailed=3, InCall=6, RespTime=5\n\n", console.ToString());
            // Objects comes from Bound (8) and ResponseTime from RespTime (5); an unmapped CLSID
            // yields "UNKNOWN".
            Assert.Equal(new object[] { "Sales", "UNKNOWN", 77u, 5u, 8u },
                new object[] { record.PackageName, record.ComponentName, record.PID, record.ResponseTime, record.Objects });
        }

        [Fact]
        public void PackageIsUnknownWhenNoMtsGrpItemHasTheProcess()
        {
            // The component belongs to process 20, whose line has no package name, while "Other"
            // belongs to process 10.
            UseData("1 10 0 0 0 0 Other\n2 20 0 0 0 0\n\t6a8c2f10-3b4d-4e5f-8a9b-0c1d2e3f4a5b 1 1 1 1 1 1 1\n");
            var record = (COMPlusObject)CSMonitor.GetData()[0];
            Assert.Equal(new[] { "UNKNOWN", "Orders.Processor" }, new[] { record.PackageName, record.ComponentName });
        }
    }
}
