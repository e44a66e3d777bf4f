/*
 * Builds a diagnostic zip bundle from instrument log files, records it in history and the logbook,
 * and hands it to a cloud upload queue; it then follows that upload through progress events.
 * GenerateServiceBundleRequest checks the request and prepares the working folders. It calls the
 * per-instrument collectors in a fixed order to fill the ToZip folder, zips it in
 * CreateServiceBundleZip, and queues it through UploadServiceBundle when a cloud connection is
 * allowed. Upload notifications come back through HandleUploadProgressForServiceBundle, which the
 * constructor subscribes; it maps each upload to a share type, reports status, updates history and
 * deletes share-with-service zips when done. State is shared through static IAConstants flags and
 * values, which stop a second generation from starting while one runs and mark uploads as in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.FileUpload;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// An instance keeps state between upload notifications (the previous item and the last send
    /// time), so the handler's throttling and percent comparison depend on one instance receiving
    /// the events in order.
    /// </summary>
    public class ServiceBundleManager : IServiceBundleManager
    {
        /// <summary>
        /// Also stored as the share-type string for a plain bundle upload and matched again in the
        /// progress handler, so changing this text breaks that round trip.
        /// </summary>
        public const string EventSourceServiceBundle = "ServiceBundle";
        /// <summary>
        /// UploadServiceBundle stores RequestSupport uploads through
        /// shareWithServiceType.ToString(), and the handler matches the result against this
        /// constant, so it must stay equal to the enum name RequestSupport.
        /// </summary>
        public const string EventSourceRequestSupport = "RequestSupport";
        private const string EventSourceShareFilesWithService = "Share with service";
        /// <summary>
        /// Compared exactly with the upload error text to decide whether every share-with-service
        /// zip is removed or only the uploaded one.
        /// </summary>
        private const string UploadCancelledByUser = "Upload cancelled by user";
        /// <summary>
        /// Recorded in history instead of the exception text when a failure happens while
        /// generation is still flagged as in progress.
        /// </summary>
        private const string SBGenerationError = "Error while generating ServiceBundle";

        private readonly IServiceBundleLogbookManager _serviceBundleLogbookManager;
        private readonly IServiceBundleManagerTNG _serviceBundleManagerTNG;
        private readonly IServiceBundleManagerBaseFiles _serviceBundleManagerBaseFiles;
        private readonly IServiceBundleManagerExactive _serviceBundleManagerExactive;
        private readonly IServiceBundleManagerChrome _serviceBundleManagerChrome;
        private readonly IServiceBundleManagerXC _serviceBundleManagerXc;
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly IFileManager _fileManager;
        private readonly IDirectoryManager _directoryManager;
        private readonly IPathManager _pathManager;
        private readonly IDriveManager _driveManager;
        private readonly IZipFileManager _zipFileManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IServiceBundleHistoryManager _serviceBundleHistoryManager;
        private readonly IServiceBundleFileNameManager _serviceBundleFileNameManager;
        private readonly IServiceBundleManagerRequestSupportFiles _serviceBundleManagerRequestSupportFiles;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly ICloudUploaderInstanceFactory _cloudUploaderInstanceFactory;
        /// <summary>
        /// Last notification seen by the handler, for any target; the Progress case writes history
        /// only when the new item is for the same source file and has a higher percent than this
        /// one.
        /// </summary>
        public UploadProgressItem previousProgressItem = null;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Progress notification of a Sysadex or Sii
        /// upload is sent at once; later ones wait until at least 10 seconds have passed since the
        /// last send.
        /// </summary>
        private DateTime _lastSentUploadProgress; //last sent notification

        /// <summary>
        /// Only stores the collaborators and subscribes the handler; from then on every upload
        /// notification raised by the notifier reaches this instance, whatever its target.
        /// </summary>
        public ServiceBundleManager(IServiceBundleManagerTNG serviceBundleManagerTNG,
            IServiceBundleManagerBaseFiles serviceBundleManagerBaseFiles,
            IServiceBundleManagerExactive serviceBundleManagerExactive,
            IServiceBundleManagerChrome serviceBundleManagerChrome,
            IServiceBundleManagerXC serviceBundleManagerXc,
            IKnownConfiguredManager knownConfiguredManager,
            IFileManager fileManager,
            IDirectoryManager directoryManager,
            IPathManager pathManager,
            IDriveManager driveManager,
            IZipFileManager zipFileManager,
            IServiceBundleLogbookManager serviceBundleLogbookManager,
            IProgressNotifier progressNotifier,
            IServiceBundleHistoryManager serviceBundleHistoryManager,
            IServiceBundleFileNameManager serviceBundleFileNameManager,
            IServiceBundleManagerRequestSupportFiles serviceBundleManagerRequestSupportFiles,
            ICloudConnectionManager connectionManager,
            ICloudUploaderInstanceFactory cloudUploaderInstanceFactory)
        {
            _serviceBundleLogbookManager = serviceBundleLogbookManager;
            _serviceBundleManagerTNG = serviceBundleManagerTNG;
            _serviceBundleManagerBaseFiles = serviceBundleManagerBaseFiles;
            _serviceBundleManagerExactive = serviceBundleManagerExactive;
            _serviceBundleManagerChrome = serviceBundleManagerChrome;
            _serviceBundleManagerXc = serviceBundleManagerXc;
            _knownConfiguredManager = knownConfiguredManager;
            _fileManager = fileManager;
            _directoryManager = directoryManager;
            _pathManager = pathManager;
            _driveManager = driveManager;
            _zipFileManager = zipFileManager;

            _progressNotifier = progressNotifier;
            _serviceBundleHistoryManager = serviceBundleHistoryManager;
            _serviceBundleFileNameManager = serviceBundleFileNameManager;
            _serviceBundleManagerRequestSupportFiles = serviceBundleManagerRequestSupportFiles;
            _cloudConnectionManager = connectionManager;
            _cloudUploaderInstanceFactory = cloudUploaderInstanceFactory;

            // Subscribe to the event
            _progressNotifier.NotifyUploadProgressEvent += HandleUploadProgressForServiceBundle;
        }

        /// <summary>
        /// Runs synchronously: each collector is called in turn, and the method returns once the
        /// zip is built and, if allowed, queued; the handler follows the upload itself later. A
        /// local request may pass its own msSerialNumber and skips the registration check, while a
        /// remote request needs the registered serial.
        /// </summary>
        public void GenerateServiceBundleRequest(ServiceBundleArgs args, string requestedBy, string requestByPrincipalId = null, string msSerialNumber = null, string message = null, bool isLocalRequest = false, bool isConnected = true, string serviceBundleName = null, string requestId = null, ShareWithServiceType shareWithServiceType = ShareWithServiceType.None, RequestSupportParams requestSupportParams = null, string sigBroadcastQueueId = null)
        {
            // The logger sends step details back through SendExecutionStatusDetail, collects
            // warnings and the manifest, and times the generation for history.
            var logger = new ServiceBundleLogger(SendExecutionStatusDetail, _progressNotifier);
            // Declared outside the try so the catch can tell whether it was built and can read its
            // principal id.
            BundleParameters bundleParams = null;

            //If service bundle generation in progress, do not start the actual generation
            if (IAConstants.IsServiceBundleGenerationInProgess)
            {
                _progressNotifier.RaiseNotifyWarning(EventSourceServiceBundle, "Service Bundle is already in progress, cancelling request");
                // The return sits before the try, so the finally does not clear the flag that the
                // running generation still owns.
                return;
            }

            try
            {
                //Getting hardware configurations like serial no & Instrument D, Instrument name , AccessToken etc.
                var hw = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();

                // Example: a remote request on an instrument with no registered serial fails here,
                // before any flag is set or folder touched, and the catch only raises a notifier
                // error because bundleParams is still null.
                if (!isLocalRequest && string.IsNullOrWhiteSpace(hw.EffectiveMSSerialNumber))
                {
                    throw new Exception("MS Serial Number is required, please enter it in the Agent - Instrument Registration dialog");
                }

                var serialNumber = isLocalRequest ? msSerialNumber : hw.EffectiveMSSerialNumber;

                //Set Service Bundle file name
                var name = string.IsNullOrWhiteSpace(serviceBundleName) ? _serviceBundleFileNameManager.ServiceBundleOrShareFileWithServiceName(serialNumber, requestedBy) : serviceBundleName;
                var zipFileName = _pathManager.Combine(ServiceBundlePaths.ServiceBundleRoot, name);

                // Set only after the checks above, so a rejected request leaves no history entry;
                // the finally resets it whatever happens next.
                IAConstants.IsServiceBundleGenerationInProgess = true;
                IAConstants.IsServiceBundleUploadInProgess = false;

                //Sending Execution status to SII.
                _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Generating, ShareWithServiceType.None, "starting generation", null, null, null, null, null);

                // Service bundle generation - Start
                SetConstantValues(zipFileName, requestId, requestedBy, requestByPrincipalId, msSerialNumber, args.RequestTargetDay, sigBroadcastQueueId);

                // The first history row is written in the Generating state with the target zip
                // path; CreateServiceBundleZip or the catch later writes Generated or Completed
                // for the same name and path.
                _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(requestId, name, zipFileName, ServiceBundleState.Generating, shareWithServiceType, requestedBy, requestByPrincipalId, args.RequestTargetDay, logger.GenerationTimeMinutes, msSerialNumber, false);

                //Creating Service bundle folder
                if (!_directoryManager.Exists(ServiceBundlePaths.ServiceBundleRoot))
                {
                    _directoryManager.CreateDirectory(ServiceBundlePaths.ServiceBundleRoot);
                }

                if (!_directoryManager.Exists(ServiceBundlePaths.TempWorkingFolder)) //Temp folder
                {
                    _directoryManager.CreateDirectory(ServiceBundlePaths.TempWorkingFolder);
                }

                // Only the folder's contents are removed, so files left by an earlier run are
                // cleared before new ones are gathered; the next line recreates the folder in case
                // it is missing.
                DeleteDirectoryFilesAndSubFolders(ServiceBundlePaths.TempWorkingFolder); //delete old files if any

                _directoryManager.CreateDirectory(ServiceBundlePaths.TempWorkingFolder);

                //Get list of log files and copy it in temp folder
                _directoryManager.CreateDirectory(ServiceBundlePaths.ToZip);

                // Free bytes on the drive that holds the temp folder.
                var totalSpace = GetTotalFreeSpace(ServiceBundlePaths.TempWorkingFolder);

                // Integer division rounds down to whole megabytes: 524,288,000 free bytes gives
                // 500, which passes a 500 MB minimum but fails a 501 MB one.
                if ((totalSpace / 1024 / 1024) < ServiceBundleSettings.MinDiskSpaceRequiredMB)
                {
                    throw new Exception($@"Low Disk space detected, less than {ServiceBundleSettings.MinDiskSpaceRequiredMB} MB available on primary drive");
                }

                // instruments flags

                string instrumentsFlag = "BaseFiles";
                // Appending null adds nothing, so with only Foundation and TNG the flag reads
                // "BaseFiles, Foundation, TNG"; it is shown to the user and passed to the
                // base-file collector.
                instrumentsFlag += hw.IsFoundationInstalled ? ", Foundation" : null;
                instrumentsFlag += hw.IsTngConfigured ? ", TNG" : null;
                instrumentsFlag += hw.IsExactiveConfigured ? ", Exactive" : null;
                instrumentsFlag += hw.IsSiiConfigured ? ", SII" : null;

                _progressNotifier.RaiseNotify(EventSourceServiceBundle, $@" Generating service bundle for {instrumentsFlag}");

                // Device id and name come from the stored token and are null when no token exists;
                // MSSerialNumber is the serial chosen above, so a local request carries the
                // caller's value.
                bundleParams = new BundleParameters
                {
                    Args = args,
                    SysadexDeviceId = ICAgentSettingsInstance.Token?.DeviceId,
                    SysadexDeviceName = ICAgentSettingsInstance.Token?.InstrumentName,

                    RequestedByUsername = requestedBy,
                    RequestedByPrincipalId = requestByPrincipalId,
                    RequestNumberOfDays = 7,
                    MSSerialNumber = serialNumber
                };

                // A test hook that throws only when the request asks for it and the configured
                // environment is at or below TESTING in the enum order; it drives the catch path.
                if (bundleParams.Args.Testing_ThrowException && AgentServiceConfiguration.TfcEnvironment <= TfcEnvironmentType.TESTING)
                {
                    throw new Exception("Error while Generating Service Bundle");
                }

                // Base files are always collected first; the request support parameters are passed
                // even for plain bundles and may be null.
                _serviceBundleManagerBaseFiles.GetBaseFiles(logger, bundleParams, instrumentsFlag, requestSupportParams);

                // A Request Support share adds a ticket file built from its parameters; other
                // share types add none.
                if (shareWithServiceType == ShareWithServiceType.RequestSupport)
                {
                    _serviceBundleManagerRequestSupportFiles.CreateServiceTicketFile(requestSupportParams);
                }

                // Only a plain bundle tied to a broadcast queue gets this file in the zip folder;
                // for queue id q1 the content is {"SIIBroadcastQueueId":"q1"}.
                if (shareWithServiceType == ShareWithServiceType.None && !string.IsNullOrWhiteSpace(sigBroadcastQueueId))
                {
                    var folderPath = ServiceBundlePaths.ToZip;
                    var sigFilePath = _pathManager.Combine(folderPath, "1SEvent.json");
                    var jsonContent = JsonConvert.SerializeObject(new { SIIBroadcastQueueId = sigBroadcastQueueId });
                    _fileManager.WriteAllText(sigFilePath, jsonContent);
                }

                // XC logs and the SSR report are gathered for every request, while TNG and
                // Exactive files depend on the configuration flags read earlier.
                _serviceBundleManagerXc.GetXCLogFiles(logger, bundleParams);

                if (hw.IsTngConfigured)
                {
                    _serviceBundleManagerTNG.GetTngFilesAndWait(bundleParams, logger);
                }

                if (hw.IsExactiveConfigured)
                {
                    _serviceBundleManagerExactive.GetExactiveFiles(logger, bundleParams);
                }

                _serviceBundleManagerChrome.GetSsrReport(logger, bundleParams);
                logger.Manifest.AddBlankLine();
                // The count covers warnings logged by the collectors above; the manifest is
                // written to disk only in CreateServiceBundleZip, so lines added here still reach
                // it.
                logger.Manifest.AddLine("Warnings during generation: " + logger.Warnings.Count);
                logger.Manifest.AddBlankLine();

                // If there is a custom message specified in Request Support screen we need to add it in the manifest file.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    logger.Manifest.AddLine("Message: " + message);
                }

                // Zipping clears the generation flag, so from here on an exception in the upload
                // step is recorded with its own message rather than the generic generation error.
                CreateServiceBundleZip(bundleParams, logger, zipFileName, name, requestId, shareWithServiceType, sigBroadcastQueueId);

                //Enqueue tasks in the Upload Queue..
                if (_cloudConnectionManager.IsConnectAllowed)
                {
                    UploadServiceBundle(bundleParams, logger, zipFileName, name, shareWithServiceType, sigBroadcastQueueId);
                }
            }
            catch (Exception e)
            {
                // Every failure reaches the notifier, including failures that happen before
                // bundleParams exists.
                _progressNotifier.RaiseNotifyError(EventSourceServiceBundle, e, null, nameof(GenerateServiceBundleRequest));

                // Stopping the stopwatch first fixes GenerationTimeMinutes before the error
                // records below copy it.
                logger.StopStopwatch();

                // Errors are reported to the logbook and history only when bundleParams exists
                // with a principal id. Failures before it is built, or requests without a principal
                // id, only raise a notifier error.
                if (!string.IsNullOrWhiteSpace(bundleParams?.RequestedByPrincipalId))
                {
                    // The requester name falls back to the method argument, and the bundle name is
                    // read from IAConstants.ServiceBundleName rather than from the local name.
                    var uploadData = new UploadData()
                    {
                        GenerationWarnings = logger.Warnings,
                        GenerationTimeMinutes = logger.GenerationTimeMinutes,
                        ServiceBundleRequestedByUserName = bundleParams?.RequestedByUsername ?? requestedBy,
                        ServiceBundleRequestedByPrincipalId = bundleParams?.RequestedByPrincipalId,
                        ServiceBundleName = IAConstants.ServiceBundleName
                    };

                    // Sending Execution status to SII and updating the latest Service bundle logbook entry with the error.
                    _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Completed, shareWithServiceType, null, null, "Error occurred while executing remote command. " + e.Message, logger.Warnings, uploadData.ServiceBundleName, uploadData.ServiceBundleRequestedByUserName);

                    _serviceBundleLogbookManager.AddLogBookEntryForSBUpload(shareWithServiceType, e.Message, uploadData, false);

                    // Example: an exception from a collector leaves the flag true, so history gets
                    // "Error while generating ServiceBundle"; an exception from the upload step
                    // comes after CreateServiceBundleZip cleared the flag, so history gets
                    // e.Message itself.
                    var errorMessage = IAConstants.IsServiceBundleGenerationInProgess ? SBGenerationError : e.Message;

                    //Service bundle error updating the state of latest SB
                    SetConstantValues(_pathManager.Combine(ServiceBundlePaths.ServiceBundleRoot, uploadData.ServiceBundleName), requestId, requestedBy, requestByPrincipalId, msSerialNumber, args.RequestTargetDay, "");
                    // The failed bundle is stored as Completed with the error message, warnings
                    // and upload data, under the name and path built from
                    // IAConstants.ServiceBundleName.
                    _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(requestId, uploadData.ServiceBundleName, _pathManager.Combine(ServiceBundlePaths.ServiceBundleRoot, uploadData.ServiceBundleName), ServiceBundleState.Completed, shareWithServiceType, requestedBy, requestByPrincipalId, args?.RequestTargetDay, logger.GenerationTimeMinutes, msSerialNumber, false, errorMessage, logger.Warnings, null, uploadData);
                }
            }
            finally
            {
                // Runs on success and on failure, so a thrown exception cannot leave later
                // requests blocked by the in-progress check.
                IAConstants.IsServiceBundleGenerationInProgess = false;
            }
        }

        /// <summary>
        /// Stores the current request's path, id, requester, principal id, serial and target day in
        /// shared static values that other code reads; each later call in the same request
        /// overwrites the earlier values.
        /// </summary>
        public void SetConstantValues(string serviceBundleFullPath, string requestId, string requestedBy, string requestByPrincipalId, string msSerialNumber, string requestTargetDay, string sigBroadcastQueueId = "")
        {
            IAConstants.ServiceBundleFullPath = serviceBundleFullPath;
            IAConstants.RequestId = requestId;
            IAConstants.ServiceBundleRequestedBy = requestedBy;
            IAConstants.ServiceBundleRequestByPrincipalId = requestByPrincipalId;
            IAConstants.MsSerialNumber = msSerialNumber;
            IAConstants.RequestTargetDay = requestTargetDay;
        }

        /// <summary>
        /// Order matters: the manifest is written before the zip is built from ToZip, then the
        /// shared values and history move to Generated, and only after that is the generation flag
        /// cleared and the stopwatch stopped.
        /// </summary>
        private void CreateServiceBundleZip(BundleParameters bundleParams, ServiceBundleLogger sbLogger, string zipFileName, string name, string requestId, ShareWithServiceType shareWithServiceType, string sigBroadcastQueueId)
        {
            sbLogger.ChangeSection(@"Zip File");
            sbLogger.Progress("Creating Service Bundle Zip File");

            sbLogger.Progress("Generating Service bundle complete", true, true);
            _serviceBundleManagerBaseFiles.WriteManifestToDisk(sbLogger.Manifest);

            // The zip lands at zipFileName under ServiceBundleRoot, which is the path the progress
            // handler later checks before it updates history.
            _zipFileManager.CreateFromDirectory(ServiceBundlePaths.ToZip, zipFileName);
            SetConstantValues(zipFileName, requestId, bundleParams.RequestedByUsername, bundleParams.RequestedByPrincipalId, bundleParams.MSSerialNumber, bundleParams?.Args?.RequestTargetDay, sigBroadcastQueueId);

            _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(requestId, name, zipFileName, ServiceBundleState.Generated, shareWithServiceType, bundleParams.RequestedByUsername, bundleParams.RequestedByPrincipalId, bundleParams.Args?.RequestTargetDay, sbLogger.GenerationTimeMinutes, bundleParams.MSSerialNumber, false);

            // Clearing the flag here lets a new request start while the upload is queued, and
            // makes the caller's catch record later errors with their own message.
            IAConstants.IsServiceBundleGenerationInProgess = false;
            sbLogger.Progress("zip created");
            sbLogger.StopStopwatch();
        }

        /// <summary>
        /// Builds the metadata that travels with the file, plus the upload data that the handler
        /// receives back in each notification for this upload.
        /// </summary>
        private void UploadServiceBundle(BundleParameters bundleParams, ServiceBundleLogger sbLogger, string zipFileName, string fileName, ShareWithServiceType shareWithServiceType, string signatureBroadcastQueueId = "")
        {
            // The keys, including "Requested By" and "Request Target Day" with their spaces, are
            // passed to the uploader as written.
            var customData = new Dictionary<string, object>
            {
                {"SerialNumber", bundleParams.MSSerialNumber},
                {"DeviceId", bundleParams.SysadexDeviceId},
                {"DeviceName", bundleParams.SysadexDeviceName},
                {"Requested By", bundleParams.RequestedByUsername},
                {"Request Target Day", bundleParams.Args.RequestTargetDay},
            };

            sbLogger.Progress("Adding to upload queue");
            // The upload data carries the warnings and generation time so they can be reported
            // when the upload starts and completes; the requester name is stored in plain form
            // here, and the handler Base64-encodes it on a copy.
            var uploadData = new UploadData() { GenerationWarnings = sbLogger.Warnings, GenerationTimeMinutes = sbLogger.GenerationTimeMinutes, ServiceBundleRequestedByUserName = bundleParams.RequestedByUsername, ServiceBundleName = fileName, ShareWithServiceType = shareWithServiceType == ShareWithServiceType.None ? EventSourceServiceBundle : shareWithServiceType.ToString(), SignatureBroadcastQueueId = signatureBroadcastQueueId };

            // The upload target is always Sysadex. The share type travels as a string in
            // uploadData (a plain bundle as "ServiceBundle"), and the progress handler later maps
            // it back to an enum.
            _cloudUploaderInstanceFactory?.AddToUploadQueue(zipFileName, null, customData, UploadTarget.Sysadex, uploadData);
        }

        /// <summary>
        /// Queues an existing zip as a plain bundle with a fresh logger, so the warnings and
        /// generation time it carries come from that new logger and not from the run that built the
        /// zip.
        /// </summary>
        public void UploadServiceBundleRequest(BundleParameters bundleParams, string serviceBundleFullPath, string serviceBundleFileName)
        {
            var logger = new ServiceBundleLogger(SendExecutionStatusDetail, _progressNotifier);
            UploadServiceBundle(bundleParams, logger, serviceBundleFullPath, serviceBundleFileName, ShareWithServiceType.None);
        }

        /// <summary>
        /// Passed to ServiceBundleLogger as its step callback; every step is reported in the
        /// Generating state with no percent, bundle name or requester.
        /// </summary>
        public void SendExecutionStatusDetail(string stepDetail, ShareWithServiceType shareWithServiceType, string error = null, List<string> warnings = null)
        {
            _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Generating, shareWithServiceType, stepDetail, null, error, warnings, null, null);
        }

        /// <summary>
        /// Event handler to handle upload progress for service bundle.
        /// </summary>
        private void HandleUploadProgressForServiceBundle(UploadProgressItem progressItem)
        {
            // Only uploads aimed at Sysadex or Sii count as bundle notifications here; other
            // targets still update the flags and the history below, but send no execution status
            // to the logbook.
            bool isSBUploadNotification = (progressItem.UploadTarget == UploadTarget.Sysadex || progressItem.UploadTarget == UploadTarget.Sii);
            // Starting value for a Sysadex upload whose stored share type is blank or unknown; the
            // mapping below replaces it when the string matches.
            ShareWithServiceType shareWithServiceType = ShareWithServiceType.Sysadex;

            if (progressItem.UploadData != null)
            {
                // The uploader hands the same upload data to every notification of an upload, so
                // the user name is encoded on a copy of it; the history, the logbook and
                // previousProgressItem receive the Base64 form, encoded once.
                progressItem.UploadData = JsonConvert.DeserializeObject<UploadData>(JsonConvert.SerializeObject(progressItem.UploadData));
                // Example: "user" becomes "dXNlcg==", and a blank name becomes an empty string.
                progressItem.UploadData.ServiceBundleRequestedByUserName = EncodeUserName(progressItem.UploadData.ServiceBundleRequestedByUserName);
            }

            if (!string.IsNullOrWhiteSpace(progressItem?.UploadData?.ShareWithServiceType))
            {
                // The stored string is compared with the event-source constants, "ServiceBundle"
                // and "RequestSupport", which UploadServiceBundle stores for None and
                // RequestSupport.
                if (progressItem.UploadData.ShareWithServiceType == ServiceBundleManager.EventSourceServiceBundle)
                {
                    shareWithServiceType = ShareWithServiceType.None;
                }
                else if (progressItem.UploadData.ShareWithServiceType == ServiceBundleManager.EventSourceRequestSupport)
                {
                    shareWithServiceType = ShareWithServiceType.RequestSupport;
                }
            }

            string sourceFile = null;
            // For a Sysadex upload the type comes from UploadData.ShareWithServiceType, which
            // defaults to Sysadex when it is blank or matches neither constant. An Sii upload
            // always maps to Sii, and any other target maps to Sysadex.
            ShareWithServiceType type = progressItem.UploadTarget == UploadTarget.Sysadex ? shareWithServiceType : progressItem.UploadTarget == UploadTarget.Sii ? ShareWithServiceType.Sii : ShareWithServiceType.Sysadex;
            
            string sourceFullPath = null;

            // Without a source path, sourceFile and sourceFullPath stay null and every history
            // update below is skipped.
            if (!string.IsNullOrEmpty(progressItem?.FileProgress?.SourceFileFullPath))
            {
                // For example, C:\SB\Root\bundle.zip gives "bundle.zip".
                sourceFile = _pathManager.GetFileName(progressItem.FileProgress.SourceFileFullPath);
                sourceFullPath = progressItem.FileProgress.SourceFileFullPath;
            }

            // Only Started, Progress and Completed are handled; any other progress type changes
            // nothing here except becoming the previous item.
            switch (progressItem.ProgressType)
            {
                // Generation warnings are sent as the progress is started only when the generation is complete and zip is ready.
                case UploadProgressType.Started:

                    if (isSBUploadNotification)
                    {
                        // The generation warnings arrive in the UploadData that
                        // UploadServiceBundle attached, so the logbook gets them with the upload
                        // start.
                        _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Uploading, type, null, null, null, progressItem?.UploadData?.GenerationWarnings, null, null);
                    }

                    // The flags are set for every target; a Sysadex type leaves both of them
                    // unchanged.
                    SetServiceBundleUploadStatus(type, progressItem.ProgressType);

                    // History is touched only when the source path contains ServiceBundleRoot, a
                    // plain substring test, or for any Sii upload.
                    if (!string.IsNullOrWhiteSpace(sourceFullPath) && ((sourceFullPath.Contains(ServiceBundlePaths.ServiceBundleRoot)) || type == ShareWithServiceType.Sii))
                    {
                        _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(requestId: null, sourceFile, sourceFilePath: progressItem?.FileProgress?.SourceFileFullPath, ServiceBundleState.Uploading, type, progressItem?.UploadData?.ServiceBundleRequestedByUserName, progressItem?.UploadData?.ServiceBundleRequestedByPrincipalId, requestTargetDay: null, progressItem?.UploadData?.GenerationTimeMinutes, msSerialNumber: null, isDownloaded: false, isErrorInUpload: progressItem?.FileProgress?.Error, generationWarnings: progressItem?.UploadData?.GenerationWarnings, fileUploadProgressData: progressItem?.FileProgress, progressItem?.UploadData);
                    }

                    break;

                case UploadProgressType.Progress:

                    // The timer is shared by all uploads. Example: with notifications at 0 s, 8 s
                    // and 12 s, the logbook gets the ones at 0 s and 12 s, while the flags and
                    // history below still update on every notification.
                    if ((DateTime.Now - _lastSentUploadProgress) > TimeSpan.FromSeconds(10) && isSBUploadNotification)
                    {
                        _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Uploading, type, null, progressItem.FileProgress?.PercentDone, null, progressItem.UploadData?.GenerationWarnings, null, null);

                        _lastSentUploadProgress = DateTime.Now;
                    }

                    SetServiceBundleUploadStatus(type, progressItem.ProgressType);

                    // Update Service bundle Upload status in history file.
                    if (!string.IsNullOrWhiteSpace(sourceFullPath) && (sourceFullPath.Contains(ServiceBundlePaths.ServiceBundleRoot) || type == ShareWithServiceType.Sii))
                    {
                        // History moves forward only within one file's stream: previous 40 and
                        // current 55 for the same path writes, while 55 followed by 55, or a
                        // change of path, does not; a null percent on either side makes the lifted
                        // comparison false.
                        if (previousProgressItem?.FileProgress?.SourceFileFullPath == progressItem.FileProgress?.SourceFileFullPath)
                        {
                            if (previousProgressItem?.FileProgress?.PercentDone < progressItem.FileProgress?.PercentDone)
                            {
                                _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(requestId: null, sourceFile, sourceFilePath: progressItem?.FileProgress?.SourceFileFullPath, ServiceBundleState.Uploading, type, progressItem?.UploadData?.ServiceBundleRequestedByUserName, progressItem?.UploadData?.ServiceBundleRequestedByPrincipalId, requestTargetDay: null, progressItem?.UploadData?.GenerationTimeMinutes, msSerialNumber: null, isDownloaded: false, isErrorInUpload: progressItem?.FileProgress?.Error, generationWarnings: progressItem?.UploadData?.GenerationWarnings, fileUploadProgressData: progressItem?.FileProgress, progressItem?.UploadData);
                            }
                        }
                    }

                    break;

                case UploadProgressType.Completed:
                    if (isSBUploadNotification)
                    {
                        // Completion also carries the upload's error text, the bundle name and the
                        // requester to the logbook, then a logbook entry is added for the upload.
                        _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Completed, type, null, null, progressItem.FileProgress?.Error, progressItem.UploadData?.GenerationWarnings, progressItem.UploadData?.ServiceBundleName, progressItem.UploadData?.ServiceBundleRequestedByUserName);
                        _serviceBundleLogbookManager.AddLogBookEntryForSBUpload(type, progressItem.FileProgress?.Error, progressItem.UploadData);
                    }

                    SetServiceBundleUploadStatus(type, progressItem.ProgressType);

                    // Update Service bundle Upload status in history file.
                    if (!string.IsNullOrWhiteSpace(sourceFullPath) && (sourceFullPath.Contains(ServiceBundlePaths.ServiceBundleRoot) || type == ShareWithServiceType.Sii))
                    {
                        // Written with isDownloaded set to true, while the Started and Progress
                        // writes pass false.
                        _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(requestId: null, sourceFile, sourceFilePath: progressItem?.FileProgress?.SourceFileFullPath, ServiceBundleState.Completed, type, progressItem?.UploadData?.ServiceBundleRequestedByUserName, progressItem?.UploadData?.ServiceBundleRequestedByPrincipalId, requestTargetDay: null, progressItem?.UploadData?.GenerationTimeMinutes, msSerialNumber: null, isDownloaded: true, isErrorInUpload: progressItem?.FileProgress?.Error, generationWarnings: progressItem?.UploadData?.GenerationWarnings, fileUploadProgressData: progressItem?.FileProgress, progressItem?.UploadData);

                        // After share files with service upload, delete the zip
                        if (type == ShareWithServiceType.Sii)
                        {
                            DeleteShareWithServiceFilesAfterUpload(progressItem.FileProgress);
                        }
                    }

                    break;
            }

            // Stored after every notification, even ones skipped above, and it holds the copied
            // UploadData with the encoded name.
            previousProgressItem = progressItem;
        }

        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?' before Base64 encoding; any
        /// exception also yields an empty string.
        /// </summary>
        private string EncodeUserName(string userName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return string.Empty;
                }

                return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void SetServiceBundleUploadStatus(ShareWithServiceType type, UploadProgressType progressType)
        {
            switch (progressType)
            {
                // Every progress type other than Completed, including Started and Progress, marks
                // the upload as in progress for the matching flag. A Sysadex type changes neither
                // flag.
                default:

                    if (type == ShareWithServiceType.None || type == ShareWithServiceType.RequestSupport)
                    {
                        IAConstants.IsServiceBundleUploadInProgess = true;
                    }

                    if (type == ShareWithServiceType.Sii)
                    {
                        IAConstants.IsSharewithServiceServiceBundleUploadInProgress = true;
                    }

                    break;

                // Completed clears the same flag that Started or Progress set for this type, so
                // None and RequestSupport uploads share one flag.
                case UploadProgressType.Completed:

                    if (type == ShareWithServiceType.None || type == ShareWithServiceType.RequestSupport)
                    {
                        IAConstants.IsServiceBundleUploadInProgess = false;
                    }

                    if (type == ShareWithServiceType.Sii)
                    {
                        IAConstants.IsSharewithServiceServiceBundleUploadInProgress = false;
                    }

                    break;
            }
        }

        /// <summary>
        /// Called only for completed Sii uploads that passed the path check; any failure is
        /// reported in red and not thrown back to the handler.
        /// </summary>
        private void DeleteShareWithServiceFilesAfterUpload(FileUploadProgressData fileProgress)
        {
            try
            {
                // Exact string match: any other error text, including different wording for a
                // cancel, takes the single-file branch.
                if (fileProgress.Error == UploadCancelledByUser)
                {
                    // If the upload is cancelled, remove all zips in the share files with service folder.
                    if (_directoryManager.GetDirectoryInfo(ServiceBundlePaths.ShareFilesWithService) is DirectoryInfo directory)
                    {
                        // A cancelled upload removes every zip in the folder, not only the one for
                        // this upload.
                        foreach (FileInfo file in directory.GetFiles("*.zip")) 
                        {
                            file.Delete();
                        }
                    }
                }
                else
                {
                    // Since the uploaded source file is a zip, the zip will be deleted  after the upload. The source data files from which the zip is originated should be in the share files with service folder.
                    _directoryManager.GetDirectoryInfo(ServiceBundlePaths.ShareFilesWithService)?.GetFiles("*.zip")?.FirstOrDefault(i => i.FullName == fileProgress.SourceFileFullPath)?.Delete();
                }
            }
            catch (Exception e)
            {
                _progressNotifier.RaiseNotify(EventSourceShareFilesWithService, "Unable to cleanup old share files with service zip files. Error: " + e.Message, ProgressNotifyColor.Red, null);
            }
        }

        /// <summary>
        /// Empties the folder but keeps the folder itself: files go through the file manager, and
        /// subfolders are deleted recursively.
        /// </summary>
        private void DeleteDirectoryFilesAndSubFolders(string folderPath)
        {
            var directoryInfo = _directoryManager.GetDirectoryInfo(folderPath);

            foreach (FileInfo file in directoryInfo?.EnumerateFiles())
            {
                _fileManager.DeleteFile(file.FullName);
            }

            foreach (DirectoryInfo subDir in directoryInfo?.EnumerateDirectories())
            {
                _directoryManager.Delete(subDir.FullName, true);
            }
        }

        /// <summary>
        /// Returns the free bytes on the drive holding fullPath, found by passing the root of the
        /// info's directory, such as C:\ for C:\SB\Temp, to the drive manager.
        /// </summary>
        private long GetTotalFreeSpace(string fullPath)
        {
            var dir = _fileManager.GetFileInfo(fullPath);

            return _driveManager.GetDriveInfo(dir.Directory.Root.FullName).TotalFreeSpace;
        }
    }
}
