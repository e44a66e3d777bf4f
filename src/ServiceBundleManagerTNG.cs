/*
 * Asks the instrument's device server to generate its service bundle, waits for it to finish, and
 * unpacks the result into the TNG folder of the bundle tree. GetTngFilesAndWait drives the run. It
 * takes a fresh communication manager from the factory, subscribes to server events and creates
 * the completion signal. It then sends the request, blocks for up to _timeout, and extracts every
 * zip from TNGDump. It deregisters in finally, whatever happened. Completion arrives through
 * OnServerEventHandler or TngCallBackOnComplete, and both set the shared static _signal.
 */
using System;
using System.IO;
using System.Threading;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleManagerTNG : IServiceBundleManagerTNG
    {
        /// <summary>
        /// Not readonly because each GetTngFilesAndWait run replaces it with a new instance from
        /// the factory. The instance made in the constructor serves only until the first run.
        /// </summary>
        private IDeviceCommunicationManager _deviceCommunicationManager;
        private readonly IDirectoryManager _directoryManager;
        private readonly IZipFileManager _zipFileManager;
        private readonly TimeSpan _timeout = TimeSpan.FromMinutes(10);
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Holds the text of the last caught error. While it is empty, DeRegisterTNG may raise its
        /// own generic warning.
        /// </summary>
        private string message = string.Empty;
        private static AutoResetEvent _signal;
        private readonly Func<DeviceDiType, IDeviceCommunicationManager> _deviceCommunicationFactory;

        public ServiceBundleManagerTNG(Func<DeviceDiType, IDeviceCommunicationManager> deviceCommunicationFactory,
           IDirectoryManager directoryManager, IZipFileManager zipFileManager,
            IProgressNotifier progressNotifier)
        {
            _deviceCommunicationFactory = deviceCommunicationFactory;
            _deviceCommunicationManager = deviceCommunicationFactory.Invoke(DeviceCommunicationType.DeviceType);
            _directoryManager = directoryManager;
            _zipFileManager = zipFileManager;
            _progressNotifier = progressNotifier;
        }

        public void OnServerEventHandler(object sender, ServerEventArgs serverEventArgs)
        {
            // Event names other than ServiceBundleCompleted are ignored.
            switch (serverEventArgs.ServerEventDetail.EventName)
            {
                case "ServiceBundleCompleted":
                    {
                        _signal.Set();
                        break;
                    }
            }
        }

        public void SubscribeServiceBundleComplete()
        {
            // Removing the handler before adding it leaves at most one copy on the current
            // manager, so repeated calls cannot make one event set the signal twice.
            _deviceCommunicationManager.OnServerEvent -= OnServerEventHandler;
            _deviceCommunicationManager.OnServerEvent += OnServerEventHandler;
        }

        public void GetTngFilesAndWait(BundleParameters bundleParameters, IServiceBundleLogger sbLogger)
        {
            try
            {
                sbLogger.ChangeSection("TNG");
                if(bundleParameters.Args.Testing_ThrowTngWarning && AgentServiceConfiguration.TfcEnvironment <= TfcEnvironmentType.UAT)
                {
                    throw new Exception("MS Service Bundle content is missing. Please check that your MS is upgraded to the newest Instrument Control Software");
                }
                _deviceCommunicationManager = _deviceCommunicationFactory.Invoke(DeviceCommunicationType.DeviceType);
                SubscribeServiceBundleComplete();
                // Created before the request is sent, so a completion event that arrives before
                // the wait below still sets this run's signal.
                _signal = new AutoResetEvent(false);
                RegisterAndRequestServiceBundle(bundleParameters, sbLogger);
                // WaitOne returns false only when ten minutes pass with no Set. The error thrown
                // here is caught below, so extraction is skipped and the timeout text is logged.
                if (!_signal.WaitOne(_timeout))
                {
                    throw new Exception($"MS Service Bundle content is missing. Please check that your MS is connected to the Almanac Agent. Error Details: Timeout before TNG service bundle generated. Timeout = {_timeout}");
                }
                ExtractTngBundleToZipFolder(sbLogger);
            }
            catch (Exception e)
            {
                message = e.Message;
                sbLogger.Error(e, "MS-Warning");
            }
            finally
            {
                DeRegisterTNG();
            }
        }


        public void RegisterAndRequestServiceBundle(BundleParameters bundleParameters,
            IServiceBundleLogger sbLogger)
        {
            sbLogger.Progress("Send request for generating service bundle",
                true,
                true);
            _directoryManager.CreateDirectory(ServiceBundlePaths.TNGDump);
            // The server is told to write into TNGDump, the same folder that
            // ExtractTngBundleToZipFolder later scans. RequestTargetDay is passed through
            // unchanged.
            var deviceServerResult = _deviceCommunicationManager.GenerateServiceBundle(ServiceBundlePaths.TNGDump, bundleParameters.Args.RequestTargetDay);
            if (!deviceServerResult.IsSuccess)
            {
                throw new Exception($"MS Service Bundle content is missing.  Please contact technical support. Error Details:Error while requesting service bundle from TNG{deviceServerResult?.ErrorMessage}");
            }
        }

        public void ExtractTngBundleToZipFolder(IServiceBundleLogger sbLogger)
        {
            sbLogger.Progress("TNG done generating, copying TNG files",
                true,
                true);
            _directoryManager.CreateDirectory(ServiceBundlePaths.TngToZip);
            var sourceInfo = _directoryManager.GetDirectoryInfo(ServiceBundlePaths.TNGDump);
            var fileInfos = _directoryManager.GetFilesFromDirectory(sourceInfo,
                "*.zip");
            // Every zip found is extracted into the same TngToZip folder. With no zips the loop
            // does nothing and raises no error, so the TNG section can end up empty.
            for (int i = 0; i < fileInfos.Length; i++)
            {
                _zipFileManager.ExtractToDirectory(fileInfos[i].FullName,
                    ServiceBundlePaths.TngToZip);
            }
        }

        public void DeRegisterTNG()
        {
            try
            {
                var deviceServerResult = _deviceCommunicationManager.DeRegister(DeviceCommunicationEventType.ServiceBundle);

                var warningMessage = "MS Service Bundle content is missing.Please check that your MS is upgraded to the newest Instrument Control Software.";

                // The generic warning appears only when deregistration fails and no error was
                // logged earlier in the run. After a timeout, for example, message is already set,
                // so only the timeout warning is shown.
                if (!deviceServerResult.IsSuccess && string.IsNullOrEmpty(message))
                {
                    _progressNotifier.RaiseNotify("ServiceBundle", $"MS-Warning:{warningMessage}", ProgressNotifyColor.Warning, null);
                }

                // Cleared so the next run starts without a carried-over error.
                message = string.Empty;
            }
            catch (Exception e)
            {
                _progressNotifier.RaiseNotifyError("ServiceBundle", e, null, nameof(DeRegisterTNG));
            }
        }

        /// <summary>
        /// A second way to release the wait in GetTngFilesAndWait, besides the server event.
        /// </summary>
        public void TngCallBackOnComplete()
        {
            _signal.Set();
        }

    }
}
