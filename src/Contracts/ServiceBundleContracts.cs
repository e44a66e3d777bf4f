using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.ServiceBundle
{
    public interface IServiceBundleManager
    {
        /// <summary>
        /// Only requestedBy is required. isConnected defaults to true and shareWithServiceType to
        /// None, which the remote and local requests of the example rely on.
        /// </summary>
        void GenerateServiceBundleRequest(ServiceBundleArgs args, string requestedBy, string requestByPrincipalId = null, string msSerialNumber = null, string message = null, bool isLocalRequest = false, bool isConnected = true, string serviceBundleName = null, string requestId = null, ShareWithServiceType shareWithServiceType = ShareWithServiceType.None, RequestSupportParams requestSupportParams = null, string sigBroadcastQueueId = null);
        /// <summary>
        /// Unlike the other optional strings, sigBroadcastQueueId defaults to an empty string, not
        /// null.
        /// </summary>
        void SetConstantValues(string serviceBundleFullPath, string requestId, string requestedBy, string requestByPrincipalId, string msSerialNumber, string requestTargetDay, string sigBroadcastQueueId = "");
        void UploadServiceBundleRequest(BundleParameters bundleParams, string serviceBundleFullPath, string serviceBundleFileName);
        void SendExecutionStatusDetail(string stepDetail, ShareWithServiceType shareWithServiceType, string error = null, List<string> warnings = null);
    }

    public interface IServiceBundleLogbookManager
    {
        void UpdateStateOnAgentDisconnect();
        void AddLogBookEntryForSBUpload(ShareWithServiceType type, string error, UploadData uploadData = null, bool waitUntilSynced = false);
        /// <summary>
        /// The example calls this with waitUntilSynced left false, before it requests the bundle.
        /// </summary>
        void AddLogBookEntryForRequestSupportRequested(ShareWithServiceType type, RequestSupportParams args, bool waitUntilSynced = false);
        void SendExecutionStatus(ServiceBundleState state, ShareWithServiceType shareWithServiceType, string stepDetail = null, int? uploadPercent = null, string error = null, List<string> warnings = null, string serviceBundleName = null, string ServiceBundleRequestedByUserName = null);
    }

    public interface IServiceBundleManagerTNG
    {
        /// <summary>
        /// Has the sender and event-args shape of a .NET event handler, so it can be attached to
        /// the server event directly.
        /// </summary>
        void OnServerEventHandler(object sender, DeviceCommunication.ServerEventArgs serverEventArgs);
        void SubscribeServiceBundleComplete();
        void GetTngFilesAndWait(BundleParameters bundleParameters, IServiceBundleLogger sbLogger);
        void RegisterAndRequestServiceBundle(BundleParameters bundleParameters, IServiceBundleLogger sbLogger);
        void ExtractTngBundleToZipFolder(IServiceBundleLogger sbLogger);
        void DeRegisterTNG();
        void TngCallBackOnComplete();
    }

    public interface IServiceBundleManagerBaseFiles
    {
        void GetBaseFiles(IServiceBundleLogger sbLogger, BundleParameters parameters, string sections, RequestSupportParams requestSupportParams);
        void WriteManifestToDisk(IServiceBundleManifest manifest);
    }

    public interface IServiceBundleManagerExactive
    {
        void GetExactiveFiles(IServiceBundleLogger sbLogger, BundleParameters bundleParams);
    }

    public interface IServiceBundleManagerXC
    {
        void GetXCLogFiles(IServiceBundleLogger sbLogger, BundleParameters bundleParams);
    }

    public interface IServiceBundleManagerChrome
    {
        void GetSsrReport(IServiceBundleLogger sbLogger, BundleParameters bundleParams);
    }

    public interface IServiceBundleManagerRequestSupportFiles
    {
        void CreateServiceTicketFile(RequestSupportParams requestSupportParams);
    }

    /// <summary>
    /// Collects the manifest, progress and warnings of one bundle build.
    /// </summary>
    public interface IServiceBundleLogger
    {
        IServiceBundleManifest Manifest { get; }

        void ChangeSection(string section);
        void Progress(string message, bool raiseProgress = true, bool sendExecutionStatus = true);
        void Error(Exception ex, string key);
        void StopStopwatch();
    }

    public interface IServiceBundleManifest
    {
        List<string> Lines { get; }

        void AddHeader(string header);
        void AddLine(string line);
        void AddError(Exception ex);
        void AddBlankLine();
    }

    public interface IServiceBundleFileNameManager
    {
        string ServiceBundleOrShareFileWithServiceName(string serialNumber, string requestedBy, string tag = Brimerel.Agent.ServiceBundle.ServiceBundleConstants.ServiceBundleTag, string ticketNumber = null);
    }

    /// <summary>
    /// The bundle history file: one entry per bundle zip path.
    /// </summary>
    public interface IServiceBundleHistoryManager
    {
        /// <summary>
        /// In ServiceBundleHistoryManager a null argument keeps the stored value, except
        /// isErrorInUpload, which is always written, so a call without an error clears an earlier
        /// one; state, type and isDownloaded are always written too.
        /// </summary>
        void InsertOrUpdateServiceBundleHistory(string requestId, string fileName, string sourceFilePath, ServiceBundleState state, ShareWithServiceType shareWithServiceType, string requestedBy, string requestedByPrincipalId, string requestTargetDay, double? generationTimeMinutes, string msSerialNumber, bool isDownloaded, string isErrorInUpload = null, List<string> generationWarnings = null, FileUploadProgressData fileUploadProgressData = null, UploadData uploadData = null);
    }

    /// <summary>
    /// Registered by the module; no service bundle code calls it yet.
    /// </summary>
    public interface IServiceBundleLocalCopyManager
    {
    }
}

namespace Brimerel.Agent.Service.Contracts.ShareFilesWithService
{
    public interface IShareFilesWithServiceManager
    {
        /// <summary>
        /// sourceFiles is one string; the example passes its first argument unsplit, which its
        /// usage writes as file|file...
        /// </summary>
        void QueueShareFilesForUpload(string sourceFiles, string ticketNumber);
        void CreateZipAndQueueForUpload(string zipFileName, string fileFullName);
        string GetTimeZoneAbbrevation();
    }
}
