/*
 * Records service bundle and support-request activity as instrument logbook events, and reports
 * bundle execution progress to the cloud gateway. Both logbook methods return early when the
 * instrument settings have the almanac disabled. Otherwise they build an AddInstrumentEvent,
 * buffer it in the local agent database and then call the synchronize manager with the caller's
 * waitUntilSynced flag. The status update and the disconnect notice go straight through the
 * gateway client factory instead. Exceptions raised inside the try blocks are reported through the
 * progress notifier rather than thrown to the caller.
 */
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using System;
using System.Linq;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleLogbookManager : IServiceBundleLogbookManager
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        public ServiceBundleLogbookManager(IGwClientFactory gwClientFactory, ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Only notifies the gateway; no local database state is touched, and any exception reaches
        /// the caller.
        /// </summary>
        public void UpdateStateOnAgentDisconnect()
        {
            _gwClientFactory.SendAgentServiceDisconnectedStatus();
        }
        /// <summary>
        /// error is stored as the generation error text and may be null. uploadData may be null
        /// too, which leaves requester, warnings and generation time null.
        /// </summary>
        public void AddLogBookEntryForSBUpload(ShareWithServiceType type, string error, UploadData uploadData = null, bool waitUntilSynced = false)
        {
            // The settings read sits outside the try, so an exception from it reaches the caller
            // instead of the notifier.
            if (!_localAgentDb.InstSettingsDal.Get().IsAlmanacEnabled)
            {
                return;
            }
            try
            {
                if (type == ShareWithServiceType.ServiceBundlePoint)
                {
                    // Warnings are comma-joined, so ["disk low", "slow"] becomes "disk low,slow".
                    // In this branch the detail records type ServiceBundle rather than the
                    // incoming point type, and RequestedByUsername is left null.
                    AddInstrumentEvent message =
                    new AddInstrumentEvent(EventCategory.LoggedByServiceBundle, uploadData?.ServiceBundleRequestedByUserName, uploadData?.ServiceBundleRequestedByPrincipalId)
                    {
                        DetailShareWithService = new DetailShareWithServiceEvent()
                        {
                            RequestedByUsername = null,
                            WarningsWhileGenerating = uploadData?.GenerationWarnings == null ? null : String.Join(",", uploadData.GenerationWarnings),
                            ErrorsWhileGenerating = error,
                            GenerationTimeMinutes = uploadData?.GenerationTimeMinutes,
                            ShareWithServiceType = ShareWithServiceType.ServiceBundle
                        }
                    };

                    // This second event is the one that gets buffered. It reuses the first event's
                    // detail object but carries no operator name or id, so the requester from
                    // uploadData is not stored for the point type.
                    AddInstrumentEvent messageManual = new AddInstrumentEvent(EventCategory.LoggedByServiceBundle,OperatorDisplayName:null, OperatorPrincipalId:null)
                    {
                        OperatorDisplayName =null,
                        OperatorPrincipalId = null,
                        DetailShareWithService = message.DetailShareWithService
                    };

                    if (_localAgentDb != null)
                    {
                        // The event is written to the local buffer first, and only then is a
                        // synchronize attempt made, passing waitUntilSynced through.
                        _localAgentDb.BufferedMessageDal.InsertMessage(messageManual);
                        _localAgentDb.SynchronizeManager.TrySynchronize(waitUntilSynced);
                    }
                }
                else
                {
                    // Every other type keeps its own ShareWithServiceType and records the
                    // requester both as the event operator and as RequestedByUsername.
                    AddInstrumentEvent message =
                        new AddInstrumentEvent(EventCategory.LoggedByServiceBundle, uploadData?.ServiceBundleRequestedByUserName, uploadData?.ServiceBundleRequestedByPrincipalId)
                        {
                            DetailShareWithService = new DetailShareWithServiceEvent()
                            {
                                RequestedByUsername = uploadData?.ServiceBundleRequestedByUserName,
                                WarningsWhileGenerating = uploadData?.GenerationWarnings == null ? null : String.Join(",", uploadData.GenerationWarnings),
                                ErrorsWhileGenerating = error,
                                GenerationTimeMinutes = uploadData?.GenerationTimeMinutes,
                                ShareWithServiceType = type
                            }
                        };
                        if (_localAgentDb != null)
                    {
                        _localAgentDb.BufferedMessageDal.InsertMessage(message);
                        _localAgentDb.SynchronizeManager.TrySynchronize(waitUntilSynced);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported under source ServiceBundle with the method name and is not
                // rethrown.
                _progressNotifier.RaiseNotifyError("ServiceBundle", ex, null, "AddLogBookEntryForSBUpload");
            }
        }

        /// <summary>
        /// The support contact's name and email go where the upload path puts user name and
        /// principal id; a null args leaves both null. No warnings, errors or generation time are
        /// set.
        /// </summary>
        public void AddLogBookEntryForRequestSupportRequested(ShareWithServiceType type, RequestSupportParams args, bool waitUntilSynced = false)
        {
            if (!_localAgentDb.InstSettingsDal.Get().IsAlmanacEnabled)
            {
                return;
            }
            try
            {
                AddInstrumentEvent message =
                    new AddInstrumentEvent(EventCategory.LoggedByServiceBundle, args?.ContactName, args?.ContactEmail)
                    {
                        DetailShareWithService = new DetailShareWithServiceEvent()
                        {
                            RequestedByUsername = args?.ContactName,
                            ShareWithServiceType = type
                        }
                    };
                if (_localAgentDb != null)
                {
                    _localAgentDb.BufferedMessageDal.InsertMessage(message);
                    _localAgentDb.SynchronizeManager.TrySynchronize(waitUntilSynced);
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("RequestSupport", ex, null, "AddLogBookEntryForRequestSupportRequested");
            }
        }

        /// <summary>
        /// Unlike the logbook methods, this ignores the almanac setting; it only needs a token and
        /// no agent update in progress.
        /// </summary>
        public void SendExecutionStatus(ServiceBundleState state, ShareWithServiceType shareWithServiceType, string stepDetail = null, int? uploadPercent = null, string error = null, System.Collections.Generic.List<string> warnings = null, string serviceBundleName = null, string ServiceBundleRequestedByUserName=null)
        {
            try
            {
                if (!ICAgentSettingsInstance.HasToken() || IAConstants.IsAgentUpdateInProgress)
                {
                    // Null concatenates as empty text, so with no token and an update running
                    // logInfo becomes " no token update in progress".
                    string logInfo = null;
                    logInfo += !ICAgentSettingsInstance.HasToken() ? " no token" : null;
                    logInfo += IAConstants.IsAgentUpdateInProgress ? " update in progress": null;
                    _progressNotifier.RaiseNotify("ServiceBundle",$"Not sending Service bundle execution status,{logInfo}",
                    ProgressNotifyColor.Orange);
                    return;
                }
                UpdateServiceBundleExecutionStatus updateServiceBundleExecutionStatus = new UpdateServiceBundleExecutionStatus
                {
                    State = state,
                    StepDetail = stepDetail,
                    UploadPercent = uploadPercent,
                    Error = error,
                    Warnings = warnings,
                    ShareWithServiceType = shareWithServiceType,
                    ServiceBundleName = serviceBundleName,
                    ServiceBundleRequestedByUserName= ServiceBundleRequestedByUserName
                };
                var response = _gwClientFactory.UpdateServiceBundleUploadStatus(updateServiceBundleExecutionStatus);
                // A failed response is turned into an exception whose message starts with "Error
                // Details:", so it lands in the catch below and is reported like a network error.
                if (!response.IsSuccess)
                {
                    throw new Exception($"Error Details:{response.ErrorDetail}");
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("ServiceBundle", ex, "Unable to Send Upload Status to cloud, due to Network issue", "SendExecutionStatus");
            }
        }
    }
}
