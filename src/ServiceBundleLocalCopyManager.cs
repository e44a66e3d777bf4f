using Brimerel.Agent.Service.Contracts.ServiceBundle;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Registered by ServiceBundleModule; nothing calls a member of it yet.
    /// </summary>
    public class ServiceBundleLocalCopyManager : IServiceBundleLocalCopyManager
    {
    }
}
