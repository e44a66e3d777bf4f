/*
 * Tests sharing picked files with service through the host's "share" request. The request takes
 * file paths joined by "|" and a ticket; the zip carries "SF_" and the ticket in its name and is
 * uploaded under Uploads/Sii. Each test makes a random ticket, so ShareHistory finds exactly one
 * entry in the history that all tests share.
 */
using System;
using System.IO;
using System.Linq;
using Brimerel.Agent.ServiceBundle;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

namespace Brimerel.Agent.ServiceBundle.Tests
{
    /// <summary>
    /// Sharing picked files with service, run through the example's start.
    /// </summary>
    public class ShareFilesWithServiceTests
    {
        /// <summary>
        /// Each file goes in a folder of its own, named by a new GUID, so names like a.log never
        /// collide; the file's content is its name.
        /// </summary>
        private static string PickedFile(string name)
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestHost.Root, "picked", Guid.NewGuid().ToString("N"))).FullName;
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// Single throws if no entry or more than one matches, so the ticket must be unique to the
        /// test.
        /// </summary>
        private static Service.Model.General.ServiceBundleHistory ShareHistory(string ticket)
        {
            return ServiceBundleHistoryManager.ReadHistory().Single(i => i.SourceFilePath.Contains("SF_") && i.SourceFilePath.Contains(ticket));
        }

        [Fact]
        public void SharedFilesAreZippedUploadedAndCleanedUp()
        {
            var settings = TestHost.Settings();
            // The ticket is "T" followed by 8 hex characters of a new GUID.
            var ticket = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

            TestHost.Run(settings, "share", PickedFile("a.log") + "|" + PickedFile("b.txt"), ticket);

            var history = ShareHistory(ticket);
            Assert.Equal(ServiceBundleState.Completed, history.State);
            Assert.True(history.IsDownloaded);
            var uploaded = Path.Combine(settings.CloudFolder, "Uploads", "Sii", history.FileName);
            // Entries are stored by file name only, without the picked folders.
            Assert.Equal(new[] { "a.log", "b.txt" }, TestHost.ZipEntries(uploaded).Keys.OrderBy(k => k));
            // After the upload, no zip is left in the share folder.
            Assert.Empty(Directory.GetFiles(ServiceBundlePaths.ShareFilesWithService, "*.zip"));
        }

        [Fact]
        public void MissingFileIsReportedAndSkipped()
        {
            var settings = TestHost.Settings();
            var ticket = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // This path is never created.
            var missing = Path.Combine(TestHost.Root, "missing.log");

            var container = TestHost.Run(settings, "share", missing + "|" + PickedFile("c.log"), ticket);

            Assert.Contains(TestHost.Messages(container), m => m.Contains($"Unable to find file '{missing}'"));
            var uploaded = Path.Combine(settings.CloudFolder, "Uploads", "Sii", ShareHistory(ticket).FileName);
            // The missing file is skipped and only the existing one is zipped.
            Assert.Equal(new[] { "c.log" }, TestHost.ZipEntries(uploaded).Keys);
        }

        [Fact]
        public void WithoutTokenTheZipStaysCreatedAndNothingIsQueued()
        {
            // Without a token the share zip stays at Created, remains on disk, and no Uploads
            // folder is made in the cloud folder.
            var settings = TestHost.Settings(s => s.Token = null);
            var ticket = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

            TestHost.Run(settings, "share", PickedFile("d.log"), ticket);

            var history = ShareHistory(ticket);
            Assert.Equal(ServiceBundleState.Created, history.State);
            Assert.True(File.Exists(history.SourceFilePath));
            Assert.False(Directory.Exists(Path.Combine(settings.CloudFolder, "Uploads")));
            // Deletes the zip this run leaves behind, since it is not removed when nothing is
            // uploaded.
            File.Delete(history.SourceFilePath);
        }
    }
}
