/*
 * Tests the bundle jobs that the host starts by request name (remote, local, support, reupload,
 * disconnect), and a failed generation started through the manager. Each test builds settings
 * through TestHost, runs the request and then checks the zip entries, the history entry for the
 * zip path, files in the test's own cloud folder, and notifier messages. IAConstants holds the
 * last bundle path and the in-progress flags as static state, which the tests read after each run.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Host.Example;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;
using Xunit;

namespace Brimerel.Agent.ServiceBundle.Tests
{
    /// <summary>
    /// The service bundle jobs, run through the container as the example's start builds it.
    /// </summary>
    public class ServiceBundleJobsTests
    {
        /// <summary>
        /// Foundation's log folder on the real drive; its contents are copied into the bundle when
        /// Foundation is marked as installed.
        /// </summary>
        private const string FoundationLogs = "C:\\Program Files\\Brimerel\\Foundation\\LOG";

        [Fact]
        public void RemoteBundleHoldsBaseFilesAndIsUploaded()
        {
            Directory.CreateDirectory(FoundationLogs);
            File.WriteAllText(Path.Combine(FoundationLogs, "foundation.log"), "foundation");
            var settings = TestHost.Settings(s =>
            {
                s.MassSpec.IsFoundationInstalled = true;
                // Zeta is added before Alpha; the check on the software list shows the list is
                // written in name order.
                s.InstalledPrograms.Add(new InstalledProgram { SoftwareName = "Zeta", Version = "2" });
                s.InstalledPrograms.Add(new InstalledProgram { SoftwareName = "Alpha", Version = "1" });
            });

            // After the request name come the date, a message that appears in the bundle log, and
            // a queue id that appears in 1SEvent.json.
            TestHost.Run(settings, "remote", "2026-12-14", "hello", "queue-7");

            var zip = IAConstants.ServiceBundleFullPath;
            var entries = TestHost.ZipEntries(zip);
            Assert.Contains("Message: hello", entries["service bundle.log"]);
            Assert.Contains("queue-7", entries["1SEvent.json"]);
            Assert.Contains("ComputerName :", entries["BaseFiles/SystemInformation.txt"]);
            // The driver version comes from the instrument that TestHost.Settings configures, and
            // the tune date follows on the next line.
            Assert.Contains("Driver Version: 3.4" + Environment.NewLine + "Last tune date:", entries["BaseFiles/InstrumentConfiguration.txt"]);
            var software = entries["BaseFiles/InstalledBrimerelSoftware.txt"];
            Assert.True(software.IndexOf("Alpha, 1") < software.IndexOf("Zeta, 2"));
            // This log file is written by TestHost.Settings on every call.
            Assert.Equal("agent started", entries["BaseFiles/AgentLogs/agent.log"]);
            Assert.Equal("foundation", entries["BaseFiles/FoundationLogs/foundation.log"]);

            var history = TestHost.History(zip);
            Assert.Equal(ServiceBundleState.Completed, history.State);
            Assert.Equal(ShareWithServiceType.None, history.ShareWithServiceType);
            Assert.Equal("amFuZQ==", history.RequestedBy); // "jane", encoded once for all the upload's notifications
            // Completion marks the bundle as downloaded, puts it under Uploads/Sysadex in the
            // cloud folder and clears the upload flag.
            Assert.True(history.IsDownloaded);
            Assert.Equal(Path.GetFileName(zip), history.FileName);
            Assert.NotNull(TestHost.CloudFile(settings, "Uploads", "Sysadex", Path.GetFileName(zip)));
            Assert.False(IAConstants.IsServiceBundleUploadInProgess);
        }

        [Fact]
        public void LocalBundleWithoutConfiguredSerialUsesTheGivenOne()
        {
            // With no configured serial, a local request takes the serial from its argument and
            // uses it in both the file name and the log.
            var settings = TestHost.Settings(s => s.MassSpec.EffectiveMSSerialNumber = null);

            TestHost.Run(settings, "local", "SN-LOCAL");

            Assert.Contains("SN-LOCAL", Path.GetFileName(IAConstants.ServiceBundleFullPath));
            Assert.Contains("MS Serial Number: SN-LOCAL", TestHost.ZipEntries(IAConstants.ServiceBundleFullPath)["service bundle.log"]);
        }

        [Fact]
        public void FailedGenerationIsRecordedAndReleasesTheInProgressFlag()
        {
            // Runs in the TESTING environment, with the exception switch set on the call below.
            var settings = TestHost.Settings(s => s.TfcEnvironment = TfcEnvironmentType.TESTING);
            var container = Program.Start(settings);

            container.Resolve<IServiceBundleManager>().GenerateServiceBundleRequest(new ServiceBundleArgs { Testing_ThrowException = true }, "jane", "pid-1", requestId: "r-fail");

            var history = TestHost.History(IAConstants.ServiceBundleFullPath);
            // A failed generation still ends as Completed, with the error stored in ErrorInUpload
            // and a logbook line; the zip is removed and the generation flag is cleared.
            Assert.Equal(ServiceBundleState.Completed, history.State);
            Assert.Equal("Error while generating ServiceBundle", history.ErrorInUpload);
            Assert.Contains("Error while Generating Service Bundle", TestHost.CloudFile(settings, "Logbook.jsonl"));
            Assert.False(File.Exists(IAConstants.ServiceBundleFullPath));
            Assert.False(IAConstants.IsServiceBundleGenerationInProgess);
        }

        [Fact]
        public void RemoteRequestWithoutSerialNumberMakesNoBundle()
        {
            // A serial made only of whitespace is treated as missing.
            var settings = TestHost.Settings(s => s.MassSpec.EffectiveMSSerialNumber = " ");
            // Cleared first, so the null check afterwards shows that no new bundle path was set.
            IAConstants.ServiceBundleFullPath = null;

            var container = TestHost.Run(settings, "remote");

            Assert.Null(IAConstants.ServiceBundleFullPath);
            Assert.Contains(TestHost.Messages(container), m => m.Contains("MS Serial Number is required"));
            // The request stops before anything is written to the cloud logbook.
            Assert.Null(TestHost.CloudFile(settings, "Logbook.jsonl"));
        }

        [Fact]
        public void RequestSupportBundleHoldsTheTicketAndItsSymptom()
        {
            var settings = TestHost.Settings();
            var ticket = Path.Combine(TestHost.Root, "ticket.json");
            // The ticket file is the serialized RequestSupportParams that the support request
            // reads from the path given as its argument.
            File.WriteAllText(ticket, JsonConvert.SerializeObject(new RequestSupportParams { ContactName = "Jane", SymptomCategory = "Sensitivity", Description = "Signal dropped", InstrumentSerialNumber = "MS1" }));

            TestHost.Run(settings, "support", ticket);

            var entries = TestHost.ZipEntries(IAConstants.ServiceBundleFullPath);
            var serviceTicket = JsonConvert.DeserializeObject<RequestSupportData>(entries["RequestSupport/ServiceTicket.json"]);
            // The device id comes from the token in settings, not from the ticket parameters.
            Assert.Equal("device-1", serviceTicket.DeviceId);
            Assert.Contains("Symptom Category: Sensitivity", entries["service bundle.log"]);
            Assert.Contains("Description: Signal dropped", entries["service bundle.log"]);
            Assert.Equal(ShareWithServiceType.RequestSupport, TestHost.History(IAConstants.ServiceBundleFullPath).ShareWithServiceType);
            // The contact name from the ticket is logged as the requester.
            Assert.Contains("\"RequestedByUsername\":\"Jane\"", TestHost.CloudFile(settings, "Logbook.jsonl"));
        }

        [Fact]
        public void ReuploadSendsAGeneratedBundleToTheCloud()
        {
            // With connection not allowed, the bundle stops at Generated and nothing is uploaded.
            var settings = TestHost.Settings(s => s.IsConnectAllowed = false);
            TestHost.Run(settings, "remote");
            var zip = IAConstants.ServiceBundleFullPath;
            Assert.Equal(ServiceBundleState.Generated, TestHost.History(zip).State);
            Assert.Null(TestHost.CloudFile(settings, "Uploads", "Sysadex", Path.GetFileName(zip)));

            // Reupload takes the path of the zip already made and moves its history to Completed.
            TestHost.Run(settings, "reupload", zip);

            Assert.NotNull(TestHost.CloudFile(settings, "Uploads", "Sysadex", Path.GetFileName(zip)));
            Assert.Equal(ServiceBundleState.Completed, TestHost.History(zip).State);
        }

        [Fact]
        public void DisconnectReachesTheCloud()
        {
            var settings = TestHost.Settings();

            TestHost.Run(settings, "disconnect");

            Assert.Contains("Disconnected", TestHost.CloudFile(settings, "AgentStatus.jsonl"));
        }

        [Fact]
        public void ExecutionStatusIsNotSentWithoutAToken()
        {
            // Without a token the bundle is still made, but no execution status is written and a
            // message says why.
            var settings = TestHost.Settings(s => s.Token = null);

            var container = TestHost.Run(settings, "remote");

            Assert.True(File.Exists(IAConstants.ServiceBundleFullPath));
            Assert.Null(TestHost.CloudFile(settings, "ExecutionStatus.jsonl"));
            Assert.Contains(TestHost.Messages(container), m => m.Contains("Not sending Service bundle execution status, no token"));
        }
    }
}
