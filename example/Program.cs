using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Brimerel.Agent.Host;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.ShareFilesWithService;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.ServiceBundle;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.Host.Example
{
    /// <summary>
    /// Starts the service bundle module as the agent service does, on the stand-ins of the host,
    /// and runs the request its command line names.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage: ServiceBundleExample.exe <host settings.json> <request> [arguments]
  remote [targetDay] [message] [siiBroadcastQueueId]   a bundle requested from the cloud
  local <msSerialNumber>                               a bundle requested on this PC
  support <requestSupportParams.json> [message]        a request-support bundle
  reupload <bundle zip>                                upload an existing bundle again
  disconnect                                           report the agent service disconnected
  share <file|file...> <ticketNumber>                  share picked files with service";

        public static int Main(string[] args)
        {
            // Both the settings file and the request are required; anything shorter prints the
            // usage and exits with 1.
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            // Load turns the folders in the settings into full paths from the working directory.
            var settings = HostSettings.Load(args[0]);
            using (var container = Start(settings))
            {
                return Run(container, settings, args[1], args.Skip(2).ToArray());
            }
        }

        /// <summary>
        /// Sets the agent's statics from the settings and builds the container; the manager is
        /// resolved at once, as the agent does, so that it tracks uploads.
        /// </summary>
        public static IContainer Start(HostSettings settings)
        {
            // These statics are set before the container is built and the manager resolved, so
            // anything reading them while being constructed sees the host's values.
            ICAgentPaths.ICAgentRootFolder = settings.AgentRootFolder;
            ICAgentSettingsInstance.Token = settings.Token;
            ICAgentSettingsInstance.IsFoundationInstalled = settings.MassSpec.IsFoundationInstalled;
            ICAgentSettingsInstance.ActiveTfcUsername = settings.ActiveTfcUsername;
            ICAgentSettingsInstance.ActiveTfcPrincipalId = settings.ActiveTfcPrincipalId;
            AgentServiceConfiguration.TfcEnvironment = settings.TfcEnvironment;

            var builder = new ContainerBuilder();
            builder.RegisterModule<ServiceBundleModule>();
            // Every host type becomes one shared instance, so the notifier that raises upload
            // progress is the one its listeners subscribed to. HostSettings is left out because
            // the loaded instance is registered below.
            builder.RegisterAssemblyTypes(typeof(HostSettings).Assembly).Where(t => t != typeof(HostSettings))
                .AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterInstance(settings);
            var container = builder.Build();
            container.Resolve<IServiceBundleManager>();
            return container;
        }

        public static int Run(IContainer container, HostSettings settings, string request, string[] args)
        {
            var manager = container.Resolve<IServiceBundleManager>();
            // A missing positional argument gives null; for example remote with no arguments sends
            // a null target day, which BundleParameters.EndDate reads as today.
            string Arg(int index) => args.Length > index ? args[index] : null;
            switch (request)
            {
                case "remote":
                    manager.GenerateServiceBundleRequest(new ServiceBundleArgs { RequestTargetDay = Arg(0) }, settings.ActiveTfcUsername, settings.ActiveTfcPrincipalId,
                        message: Arg(1), requestId: Guid.NewGuid().ToString(), sigBroadcastQueueId: Arg(2));
                    return 0;
                case "local":
                    manager.GenerateServiceBundleRequest(new ServiceBundleArgs(), settings.ActiveTfcUsername, settings.ActiveTfcPrincipalId, Arg(0), isLocalRequest: true);
                    return 0;
                case "support":
                    // A missing JSON path makes File.ReadAllText throw, so support fails before
                    // anything is logged.
                    var requestSupportParams = JsonConvert.DeserializeObject<RequestSupportParams>(File.ReadAllText(Arg(0)));
                    container.Resolve<IServiceBundleLogbookManager>().AddLogBookEntryForRequestSupportRequested(ShareWithServiceType.RequestSupport, requestSupportParams);
                    // The bundle is requested in the contact's name, not the active user's, for
                    // the instrument the user entered.
                    manager.GenerateServiceBundleRequest(new ServiceBundleArgs(), requestSupportParams.ContactName, settings.ActiveTfcPrincipalId, requestSupportParams.InstrumentSerialNumber, Arg(1),
                        isLocalRequest: true, shareWithServiceType: ShareWithServiceType.RequestSupport, requestSupportParams: requestSupportParams);
                    return 0;
                case "reupload":
                    var bundleParams = new BundleParameters
                    {
                        Args = new ServiceBundleArgs(),
                        SysadexDeviceId = settings.Token?.DeviceId,
                        SysadexDeviceName = settings.Token?.InstrumentName,
                        RequestedByUsername = settings.ActiveTfcUsername,
                        MSSerialNumber = settings.MassSpec.EffectiveMSSerialNumber
                    };
                    // A relative zip path is taken from the working directory; the file name is
                    // passed apart from it.
                    manager.UploadServiceBundleRequest(bundleParams, Path.GetFullPath(Arg(0)), Path.GetFileName(Arg(0)));
                    return 0;
                case "share":
                    // The share runs on a task of its own; started from a task on this scheduler,
                    // it is queued there too, so the start can wait for it to end.
                    var schedulers = new ConcurrentExclusiveSchedulerPair();
                    Task.Factory.StartNew(() => container.Resolve<IShareFilesWithServiceManager>().QueueShareFilesForUpload(Arg(0), Arg(1)),
                        CancellationToken.None, TaskCreationOptions.None, schedulers.ConcurrentScheduler).Wait();
                    // Completing the pair and waiting on Completion also waits for any task the
                    // share queued on this pair, so none still runs when the container is
                    // disposed.
                    schedulers.Complete();
                    schedulers.Completion.Wait();
                    return 0;
                case "disconnect":
                    container.Resolve<IServiceBundleLogbookManager>().UpdateStateOnAgentDisconnect();
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }
    }
}
