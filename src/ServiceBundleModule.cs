/*
 * Registers the service bundle managers with Autofac, each exposed only through its interface and
 * created once per container. Every consumer of an interface therefore shares one instance and its
 * state. Examples are the TNG manager's event subscription and the Exactive manager's install
 * check made at construction.
 */
using Autofac;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.ShareFilesWithService;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<ServiceBundleLogbookManager>().As<IServiceBundleLogbookManager>()
                .SingleInstance();

            // As a single instance, the TNG manager keeps its current communication manager and
            // its message field across bundle runs.
            builder.RegisterType<ServiceBundleManagerTNG>().As<IServiceBundleManagerTNG>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleFileNameManager>().As<IServiceBundleFileNameManager>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleHistoryManager>().As<IServiceBundleHistoryManager>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleManagerBaseFiles>().As<IServiceBundleManagerBaseFiles>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleManagerExactive>().As<IServiceBundleManagerExactive>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleManagerXC>().As<IServiceBundleManagerXC>()
                .SingleInstance(); 
            builder.RegisterType<ServiceBundleManagerChrome>().As<IServiceBundleManagerChrome>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleManagerRequestSupportFiles>().As<IServiceBundleManagerRequestSupportFiles>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleManager>().As<IServiceBundleManager>()
                .SingleInstance();
            builder.RegisterType<ServiceBundleLocalCopyManager>().As<IServiceBundleLocalCopyManager>()
                .SingleInstance();
            builder.RegisterType<ShareFilesWithServiceManager>().As<IShareFilesWithServiceManager>()
                .SingleInstance();
        }
    }
}
