/*
 * Tests that instrument folders are copied into the bundle zip under their own section names, each
 * section holding only files whose age fits its window. Every test makes real folders on the C:
 * drive, stamps each file's last write time relative to a fixed day, runs the host and reads the
 * entry names back from the zip. The Chromeleon test puts a stubs folder at the front of PATH and
 * makes an empty report executable where the bundle looks for it. The UAT test calls the manager
 * directly with testing switches, then counts the warnings in the history and in the bundle log.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Brimerel.Agent.Host.Example;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

namespace Brimerel.Agent.ServiceBundle.Tests
{
    /// <summary>
    /// The instrument sections of a bundle, with the Windows folders made in the working
    /// directory.
    /// </summary>
    public class InstrumentSectionsTests
    {
        /// <summary>
        /// Day the windows are measured from; the Xcalibur test passes the same day, "2026-12-10",
        /// as the run's date argument.
        /// </summary>
        private static readonly DateTime TargetDay = new DateTime(2026, 12, 10);

        /// <summary>
        /// The name may include a subfolder, so its parent is created first, and the file's content
        /// is its own name. For example, 7 gives Dec 3 at 12:00 and -1 gives Dec 11 at 12:00, a day
        /// after the target.
        /// </summary>
        private static void WriteFile(string folder, string name, int daysBeforeTarget)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            // Noon puts each stamp in the middle of its day rather than on a midnight boundary.
            File.SetLastWriteTime(path, TargetDay.AddDays(-daysBeforeTarget).AddHours(12));
        }

        /// <summary>
        /// Deletes the folder and all its contents if it exists, so files from an earlier run
        /// cannot show up in a section; returns the full path.
        /// </summary>
        private static string NewFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            return Directory.CreateDirectory(path).FullName;
        }

        /// <summary>
        /// The trailing "/" keeps a folder such as "XCLogsX" from matching "XCLogs", and sorting
        /// gives the assertions a fixed order.
        /// </summary>
        private static string[] Section(string zip, string folder)
        {
            return TestHost.ZipEntries(zip).Keys.Where(k => k.StartsWith(folder + "/")).OrderBy(k => k).ToArray();
        }

        [Fact]
        public void XcaliburAndExactiveSectionsHoldTheFilesInsideTheirWindows()
        {
            // The expected result keeps only the files aged 7 and 0 days. Files at 8 days and at
            // -1 (after the target) fall outside the window, and other.dat is left out even though
            // it is inside the window.
            var xc = NewFolder("C:\\ProgramData\\Brimerel\\Xcalibur\\Logs");
            WriteFile(xc, "first.log", 7);
            WriteFile(xc, "last.txt", 0);
            WriteFile(xc, "before.log", 8);
            WriteFile(xc, "after.log", -1);
            WriteFile(xc, "other.dat", 1);
            // The Exactive log folder has the same 7-day limit: 7 days is kept and 8 is dropped.
            var logs = NewFolder("C:\\Xcalibur\\system\\Exactive\\Log");
            WriteFile(logs, "in.log", 7);
            WriteFile(logs, "out.log", 8);
            var reports = NewFolder("C:\\Xcalibur\\system\\Exactive\\instrument\\reports");
            // Reports are kept up to and including QECalibrationDaysConstant days old; one day
            // more drops them.
            WriteFile(reports, "in.pdf", ServiceBundleSettings.QECalibrationDaysConstant);
            WriteFile(reports, "out.pdf", ServiceBundleSettings.QECalibrationDaysConstant + 1);
            var results = NewFolder("C:\\Xcalibur\\system\\Exactive\\instrument\\Procedure_results");
            // A file in a subfolder keeps its relative path in the entry name
            // (Procedure_results/Tune/in.xml).
            WriteFile(results, Path.Combine("Tune", "in.xml"), ServiceBundleSettings.QEProcedureResultsDaysConstant);
            WriteFile(results, "out.xml", ServiceBundleSettings.QEProcedureResultsDaysConstant + 1);
            var settings = TestHost.Settings(s =>
            {
                s.MassSpec.IsExactiveConfigured = true;
                s.InstalledPrograms.Add(new InstalledProgram { SoftwareName = "Xcalibur" });
            });

            // The request name is followed by the day the windows are measured from.
            TestHost.Run(settings, "remote", "2026-12-10");

            var zip = IAConstants.ServiceBundleFullPath;
            Assert.Equal(new[] { "XCLogs/first.log", "XCLogs/last.txt" }, Section(zip, "XCLogs"));
            // The source folders are renamed in the zip: Log becomes Logs and reports becomes
            // Reports.
            Assert.Equal(new[] { "QExactive/Logs/in.log", "QExactive/Procedure_results/Tune/in.xml", "QExactive/Reports/in.pdf" }, Section(zip, "QExactive"));
        }

        [Fact]
        public void TngBundleHoldsTheInstrumentsFiles()
        {
            var settings = TestHost.Settings(s => s.MassSpec.IsTngConfigured = true);
            // The TNG folder comes from settings, under the temp root, so it is reset to empty
            // before the file is written.
            NewFolder(settings.TngInstrumentFolder);
            WriteFile(settings.TngInstrumentFolder, Path.Combine("Config", "instrument.xml"), 0);

            TestHost.Run(settings, "remote");

            // The instrument folder's Config subfolder is kept under the TNG section.
            Assert.Equal(new[] { "TNG/Config/instrument.xml" }, Section(IAConstants.ServiceBundleFullPath, "TNG"));
        }

        [Fact]
        public void ChromeleonBundleHoldsTheSystemStatusReport()
        {
            // The stubs folder is four levels above the test binaries; putting it first in PATH
            // makes programs found through PATH resolve there before anywhere else.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Makes the report executable path exist as an empty file.
            Directory.CreateDirectory("C:\\Program Files (x86)\\Brimerel\\Chromeleon\\bin");
            File.WriteAllText("C:\\Program Files (x86)\\Brimerel\\Chromeleon\\bin\\SystemStatusReport.exe", "");
            var settings = TestHost.Settings(s => s.IsCmSystemDetected = true);

            TestHost.Run(settings, "remote");

            Assert.Contains("SSR/SystemStatusReport.txt", Section(IAConstants.ServiceBundleFullPath, "SSR"));
        }

        [Fact]
        public void TestingSwitchesInUatGiveWarningsWhileTheBundleCompletes()
        {
            var settings = TestHost.Settings(s =>
            {
                s.TfcEnvironment = TfcEnvironmentType.UAT;
                s.MassSpec.IsTngConfigured = true;
                s.MassSpec.IsExactiveConfigured = true;
                s.IsCmSystemDetected = true;
                s.InstalledPrograms.Add(new InstalledProgram { SoftwareName = "Xcalibur" });
            });
            // Only Start is called, not Run, so the manager can be resolved and given
            // ServiceBundleArgs with the testing switches set.
            var container = Program.Start(settings);

            container.Resolve<IServiceBundleManager>().GenerateServiceBundleRequest(new ServiceBundleArgs { Testing_ThrowQEWarning = true, Testing_ThrowTngWarning = true, Testing_ThrowSiiWarning = true }, "jane", "pid-1");

            var history = TestHost.History(IAConstants.ServiceBundleFullPath);
            // The warnings do not stop the bundle: it still reaches Completed.
            Assert.Equal(ServiceBundleState.Completed, history.State);
            // The three MS warnings match the three MS-side switches (QE, TNG, SII); together with
            // the LC warning they make the total of 4 that the log reports.
            Assert.Equal(3, history.GenerationWarnings.Count(w => w.StartsWith("MS-Warning : MS Service Bundle content is missing")));
            Assert.Contains(history.GenerationWarnings, w => w.StartsWith("LC-Warning : LC Service Bundle content is missing"));
            Assert.Contains("Warnings during generation: 4", TestHost.ZipEntries(IAConstants.ServiceBundleFullPath)["service bundle.log"]);
        }
    }
}
