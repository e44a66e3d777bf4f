using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Keeps the service bundle history as one JSON file under ServiceBundleRoot, one entry per
    /// bundle zip path. A call for a known path updates its entry; values passed as null keep what
    /// the entry already holds.
    /// </summary>
    public class ServiceBundleHistoryManager : IServiceBundleHistoryManager
    {
        public const string HistoryFileName = "ServiceBundleHistory.json";
        /// <summary>
        /// Static, so all instances share one lock for the one file; it does not guard against
        /// another process writing it.
        /// </summary>
        private static readonly object _lock = new object();

        public static string HistoryFilePath
        {
            get
            {
                return Path.Combine(ServiceBundlePaths.ServiceBundleRoot, HistoryFileName);
            }
        }

        public void InsertOrUpdateServiceBundleHistory(string requestId, string fileName, string sourceFilePath, ServiceBundleState state, ShareWithServiceType shareWithServiceType, string requestedBy, string requestedByPrincipalId, string requestTargetDay, double? generationTimeMinutes, string msSerialNumber, bool isDownloaded, string isErrorInUpload = null, List<string> generationWarnings = null, FileUploadProgressData fileUploadProgressData = null, UploadData uploadData = null)
        {
            // The upload handler and the share task call from their own threads.
            lock (_lock)
            {
                var history = ReadHistory();
                // Paths match by exact, case-sensitive comparison; the same zip written another
                // way gets a second entry.
                var entry = history.FirstOrDefault(i => i.SourceFilePath == sourceFilePath);
                if (entry == null)
                {
                    entry = new ServiceBundleHistory { SourceFilePath = sourceFilePath };
                    history.Add(entry);
                }

                entry.RequestId = requestId ?? entry.RequestId;
                entry.FileName = fileName ?? entry.FileName;
                // State, type, download flag and upload error are always replaced, unlike the
                // fields around them.
                entry.State = state;
                entry.ShareWithServiceType = shareWithServiceType;
                entry.RequestedBy = requestedBy ?? entry.RequestedBy;
                entry.RequestedByPrincipalId = requestedByPrincipalId ?? entry.RequestedByPrincipalId;
                entry.RequestTargetDay = requestTargetDay ?? entry.RequestTargetDay;
                entry.GenerationTimeMinutes = generationTimeMinutes ?? entry.GenerationTimeMinutes;
                entry.MsSerialNumber = msSerialNumber ?? entry.MsSerialNumber;
                entry.IsDownloaded = isDownloaded;
                entry.ErrorInUpload = isErrorInUpload;
                entry.GenerationWarnings = generationWarnings ?? entry.GenerationWarnings;
                // Progress data without a percent keeps the last stored percent.
                entry.UploadPercent = fileUploadProgressData?.PercentDone ?? entry.UploadPercent;

                Directory.CreateDirectory(ServiceBundlePaths.ServiceBundleRoot);
                // The whole list is rewritten on each call.
                File.WriteAllText(HistoryFilePath, JsonConvert.SerializeObject(history, Formatting.Indented));
            }
        }

        public static List<ServiceBundleHistory> ReadHistory()
        {
            // Without a history file yet, the history is empty.
            return File.Exists(HistoryFilePath)
                ? JsonConvert.DeserializeObject<List<ServiceBundleHistory>>(File.ReadAllText(HistoryFilePath))
                : new List<ServiceBundleHistory>();
        }
    }
}
