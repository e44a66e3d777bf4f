/*
 * Tests the history manager, the file name manager and the logger, each used directly without the
 * host. The assembly attribute stops tests in this assembly from running in parallel, because they
 * share static paths, flags and one history store.
 */
using System;
using System.IO;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.ServiceBundle;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.Agent.ServiceBundle.Tests
{
    /// <summary>
    /// Tests the history, file name and logger rules directly.
    /// </summary>
    public class ServiceBundleRulesTests
    {
        [Fact]
        public void HistoryKeepsOneEntryPerZipPathAcrossInsertAndUpdate()
        {
            // Points the agent root at the folder TestHost uses, so the history is read and
            // written where the other tests keep theirs.
            ICAgentPaths.ICAgentRootFolder = TestHost.AgentRoot;
            // GUID names keep these entries apart from the bundles of other tests in the same
            // history.
            var zip = Path.Combine(ServiceBundlePaths.ServiceBundleRoot, Guid.NewGuid() + ".zip");
            var other = Path.Combine(ServiceBundlePaths.ServiceBundleRoot, Guid.NewGuid() + ".zip");

            new ServiceBundleHistoryManager().InsertOrUpdateServiceBundleHistory("r1", null, zip, ServiceBundleState.Generated, ShareWithServiceType.None, "user", "pid", "2026-12-01", 1.5, "SN1", false);
            new ServiceBundleHistoryManager().InsertOrUpdateServiceBundleHistory(null, null, other, ServiceBundleState.Generating, ShareWithServiceType.None, "user", "pid", null, 0, null, false);
            // This update passes null for the request id and the serial. The assertions show the
            // stored "r1" and "SN1" are kept, while the state, the downloaded flag and the error
            // take the new values.
            new ServiceBundleHistoryManager().InsertOrUpdateServiceBundleHistory(null, null, zip, ServiceBundleState.Completed, ShareWithServiceType.None, "user", "pid", null, 1.5, null, true, "upload failed");

            var history = ServiceBundleHistoryManager.ReadHistory();
            // A different zip path gets an entry of its own.
            Assert.Single(history, i => i.SourceFilePath == other);
            var entry = history.Single(i => i.SourceFilePath == zip);
            Assert.Equal(ServiceBundleState.Completed, entry.State);
            Assert.True(entry.IsDownloaded);
            Assert.Equal("upload failed", entry.ErrorInUpload);
            Assert.Equal("r1", entry.RequestId);
            Assert.Equal("SN1", entry.MsSerialNumber);
        }

        [Fact]
        public void FileNamesCarryTagSerialRequesterAndTicketAndAreUnique()
        {
            var names = new ServiceBundleFileNameManager();

            // The name is built as tag_serial_requester_ followed by a unique suffix, with the
            // backslash in the requester turned into "-". Two calls with the same arguments still
            // give different names.
            var first = names.ServiceBundleOrShareFileWithServiceName("SN1", "DOMAIN\\user");
            var second = names.ServiceBundleOrShareFileWithServiceName("SN1", "DOMAIN\\user");
            // With tag "SF", a null serial and ticket "T-42", the serial part is left out and the
            // ticket follows the requester.
            var share = names.ServiceBundleOrShareFileWithServiceName(null, "user", "SF", "T-42");

            Assert.StartsWith("SB_SN1_DOMAIN-user_", first);
            Assert.EndsWith(".zip", first);
            Assert.NotEqual(first, second);
            Assert.StartsWith("SF_user_T-42_", share);
            // The result is a bare file name with no folder part.
            Assert.Equal(share, Path.GetFileName(share));
        }

        [Fact]
        public void LoggerErrorCutsDetailsUnderAKeyAndKeepsTheWholeMessageWithout()
        {
            // The logger is built with null as its first argument and a notifier that discards
            // everything.
            var logger = new ServiceBundleLogger(null, new SilentNotifier());

            // With key "k", the message is cut before "Error Details:" and prefixed with "k : ".
            // With a null key, the whole message is kept as the warning. Both calls write an
            // "Error:" line to the manifest.
            logger.Error(new Exception("X Error Details:Y"), "k");
            logger.Error(new Exception("X Error Details:Y"), null);

            Assert.Equal(new[] { "k : X ", "X Error Details:Y" }, logger.Warnings);
            Assert.Equal(2, logger.Manifest.Lines.Count(l => l.StartsWith("Error:")));
        }

        /// <summary>
        /// Every notify call does nothing, and the empty event accessors drop any subscriber.
        /// </summary>
        private class SilentNotifier : IProgressNotifier
        {
            public event Action<UploadProgressItem> NotifyUploadProgressEvent { add { } remove { } }
            public void RaiseNotify(string source, string message, ProgressNotifyColor color = ProgressNotifyColor.Info, Exception exception = null) { }
            public void RaiseNotifyWarning(string source, string message) { }
            public void RaiseNotifyLogOnly(string source, string message) { }
            public void RaiseNotifyError(string source, Exception exception, string message = null, string methodName = null) { }
        }
    }
}
