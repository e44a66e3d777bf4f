// Stand-in for the cloud: the gateway client and the uploader keep what they receive in the
// cloud folder the host settings name, and the local agent database buffers logbook entries
// until they are synchronized there. Nothing leaves this machine.
using System;
using System.Collections.Generic;
using System.IO;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.FileUpload;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.Host
{
    public class GwClientFactory : IGwClientFactory
    {
        public const string ExecutionStatusFile = "ExecutionStatus.jsonl";
        public const string AgentStatusFile = "AgentStatus.jsonl";
        private readonly HostSettings _settings;

        public GwClientFactory(HostSettings settings)
        {
            _settings = settings;
        }

        public void SendAgentServiceDisconnectedStatus()
        {
            Cloud.AppendLine(_settings.CloudFolder, AgentStatusFile, new { Status = "Disconnected", Time = DateTime.Now });
        }

        public GwResponse UpdateServiceBundleUploadStatus(UpdateServiceBundleExecutionStatus status)
        {
            Cloud.AppendLine(_settings.CloudFolder, ExecutionStatusFile, status);
            return new GwResponse { IsSuccess = true };
        }
    }

    /// <summary>
    /// Uploads each queued file into Uploads\target of the cloud folder, raising Started, Progress
    /// and Completed; every notification of an upload carries the upload data object that was
    /// queued.
    /// </summary>
    public class CloudUploader : ICloudUploaderInstanceFactory
    {
        private readonly HostSettings _settings;
        private readonly ProgressNotifier _progressNotifier;

        public CloudUploader(HostSettings settings, ProgressNotifier progressNotifier)
        {
            _settings = settings;
            _progressNotifier = progressNotifier;
        }

        public void AddToUploadQueue(string sourceFileFullPath, string targetFileName, Dictionary<string, object> customData, UploadTarget uploadTarget, UploadData uploadData = null)
        {
            var target = Path.Combine(Directory.CreateDirectory(Path.Combine(_settings.CloudFolder, "Uploads", uploadTarget.ToString())).FullName, targetFileName ?? Path.GetFileName(sourceFileFullPath));
            Raise(sourceFileFullPath, uploadTarget, uploadData, UploadProgressType.Started, 0, null);
            string error = null;
            try
            {
                File.Copy(sourceFileFullPath, target, true);
                File.WriteAllText(target + ".json", JsonConvert.SerializeObject(customData, Formatting.Indented));
                Raise(sourceFileFullPath, uploadTarget, uploadData, UploadProgressType.Progress, 100, null);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            Raise(sourceFileFullPath, uploadTarget, uploadData, UploadProgressType.Completed, error == null ? 100 : (int?)null, error);
        }

        private void Raise(string sourceFileFullPath, UploadTarget uploadTarget, UploadData uploadData, UploadProgressType progressType, int? percentDone, string error)
        {
            _progressNotifier.RaiseUploadProgress(new UploadProgressItem
            {
                UploadTarget = uploadTarget,
                UploadData = uploadData,
                ProgressType = progressType,
                FileProgress = new FileUploadProgressData { SourceFileFullPath = sourceFileFullPath, PercentDone = percentDone, Error = error }
            });
        }
    }

    /// <summary>
    /// The local agent database: instrument settings from the host settings, logbook entries
    /// buffered in a file under the agent root until a synchronize moves them into the cloud
    /// folder.
    /// </summary>
    public class LocalAgentDb : ILocalAgentDb, IInstSettingsDal, IBufferedMessageDal, ISynchronizeManager
    {
        public const string LogbookFile = "Logbook.jsonl";
        private const string BufferFileName = "BufferedMessages.jsonl";
        private readonly HostSettings _settings;

        public LocalAgentDb(HostSettings settings)
        {
            _settings = settings;
        }

        public IInstSettingsDal InstSettingsDal => this;
        public IBufferedMessageDal BufferedMessageDal => this;
        public ISynchronizeManager SynchronizeManager => this;

        private string BufferFile => Path.Combine(_settings.AgentRootFolder, BufferFileName);

        public InstSettings Get()
        {
            return new InstSettings { IsAlmanacEnabled = _settings.IsAlmanacEnabled };
        }

        public void InsertMessage(AddInstrumentEvent message)
        {
            Cloud.AppendLine(_settings.AgentRootFolder, BufferFileName, message);
        }

        public void TrySynchronize(bool waitUntilSynced)
        {
            lock (Cloud.Lock)
            {
                if (!File.Exists(BufferFile))
                {
                    return;
                }
                Directory.CreateDirectory(_settings.CloudFolder);
                File.AppendAllText(Path.Combine(_settings.CloudFolder, LogbookFile), File.ReadAllText(BufferFile));
                File.Delete(BufferFile);
            }
        }
    }

    internal static class Cloud
    {
        public static readonly object Lock = new object();

        /// <summary>
        /// Appends the record as one JSON line to folder\fileName.
        /// </summary>
        public static void AppendLine(string folder, string fileName, object record)
        {
            lock (Lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, fileName), JsonConvert.SerializeObject(record) + Environment.NewLine);
            }
        }
    }
}
