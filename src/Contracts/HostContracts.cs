using System;
using System.Collections.Generic;
using System.IO;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>
    /// File system access that the agent host hands in, so that the bundle code can be run on
    /// another file system.
    /// </summary>
    public interface IFileManager
    {
        void WriteAllText(string path, string contents);
        void WriteAllLines(string path, List<string> contents);
        void Copy(string sourceFileName, string destFileName, bool overwrite);
        void DeleteFile(string path);
        bool Exists(string path);
        FileInfo GetFileInfo(string path);
    }

    public interface IDirectoryManager
    {
        bool Exists(string path);
        void CreateDirectory(string path);
        void Delete(string path, bool recursive);
        DirectoryInfo GetDirectoryInfo(string path);
        string[] GetFiles(string path);
        string[] GetDirectories(string path);
        FileInfo[] GetFilesFromDirectory(DirectoryInfo directoryInfo, string searchPattern);

        /// <summary>
        /// Copies the files last written from startDate to endDate.
        /// </summary>
        void CopyDirectoryFiles(string sourcePath, string destinationPath, DateTime startDate, DateTime endDate);
    }

    public interface IPathManager
    {
        string Combine(string path1, string path2);
        string GetFileName(string path);
    }

    public interface IDriveManager
    {
        DriveInfo GetDriveInfo(string driveName);
    }

    public interface IZipFileManager
    {
        void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName);
        void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName);
    }

    public enum ProgressNotifyColor
    {
        Orange,
        Red,
        Warning,
        Error,
        Info
    }

    /// <summary>
    /// The agent's notification channel: messages for the log and the user, and the progress of
    /// the uploads the cloud uploader runs.
    /// </summary>
    public interface IProgressNotifier
    {
        event Action<UploadProgressItem> NotifyUploadProgressEvent;

        void RaiseNotify(string source, string message, ProgressNotifyColor color = ProgressNotifyColor.Info, Exception exception = null);
        void RaiseNotifyWarning(string source, string message);
        void RaiseNotifyLogOnly(string source, string message);
        void RaiseNotifyError(string source, Exception exception, string message = null, string methodName = null);
    }

    /// <summary>
    /// The agent's client of the cloud gateway.
    /// </summary>
    public interface IGwClientFactory
    {
        void SendAgentServiceDisconnectedStatus();
        GwResponse UpdateServiceBundleUploadStatus(UpdateServiceBundleExecutionStatus status);
    }

    public interface ICloudConnectionManager
    {
        bool IsConnectAllowed { get; }
    }
}

namespace Brimerel.Agent.Service.Contracts.FileUpload
{
    public enum UploadTarget
    {
        Sysadex,
        Sii,
        ServiceBundle
    }

    /// <summary>
    /// The agent's upload queue; progress comes back through IProgressNotifier.
    /// </summary>
    public interface ICloudUploaderInstanceFactory
    {
        void AddToUploadQueue(string sourceFileFullPath, string targetFileName, Dictionary<string, object> customData, UploadTarget uploadTarget, UploadData uploadData = null);
    }
}

namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    using Brimerel.Agent.Service.Model.Instrument;

    public interface IKnownConfiguredManager
    {
        WellKnownConfiguredMassSpec GetWellKnownConfiguredMassSpec();
    }

    public interface IUpdateInstrumentConfiguredToCloud
    {
        UpdateInstConfiguredRequest GetLatestDataFromSQLite();
    }
}

namespace Brimerel.Agent.Service.Contracts.Logic
{
    public interface IInstalledSoftwareManager
    {
        BrimerelInstalledPrograms CollectBrimerelInstalledPrograms();
    }

    public interface ICMConfigurationManager
    {
        bool IsCmSystemDetected { get; }
    }
}

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    using Brimerel.Agent.Service.Model.SqliteModel;

    /// <summary>
    /// The agent's local database.
    /// </summary>
    public interface ILocalAgentDb
    {
        IInstSettingsDal InstSettingsDal { get; }
        IBufferedMessageDal BufferedMessageDal { get; }
        ISynchronizeManager SynchronizeManager { get; }
    }

    public interface IInstSettingsDal
    {
        InstSettings Get();
    }

    public interface IBufferedMessageDal
    {
        void InsertMessage(AddInstrumentEvent message);
    }

    public interface ISynchronizeManager
    {
        void TrySynchronize(bool waitUntilSynced);
    }
}

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    public enum DeviceDiType
    {
        Tng
    }

    public enum DeviceCommunicationEventType
    {
        ServiceBundle
    }

    /// <summary>
    /// The kind of device the agent talks to.
    /// </summary>
    public static class DeviceCommunicationType
    {
        public static DeviceDiType DeviceType = DeviceDiType.Tng;
    }

    public class ServerEventDetail
    {
        public string EventName { get; set; }
    }

    public class ServerEventArgs : EventArgs
    {
        public ServerEventDetail ServerEventDetail { get; set; }
    }

    public class DeviceServerResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The connection to an instrument device; the device answers requests with server events.
    /// </summary>
    public interface IDeviceCommunicationManager
    {
        event EventHandler<ServerEventArgs> OnServerEvent;

        DeviceServerResult GenerateServiceBundle(string path, string requestTargetDay);
        DeviceServerResult DeRegister(DeviceCommunicationEventType eventType);
    }
}
