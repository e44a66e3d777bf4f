// Stand-in for the TNG instrument device: it answers a service bundle request by writing a zip of
// the instrument's files (the host settings' TngInstrumentFolder) into the requested folder, and
// raises ServiceBundleCompleted as soon as the zip is written, before the request returns, as a
// fast instrument does.
using System;
using System.IO;
using System.IO.Compression;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;

namespace Brimerel.Agent.Host
{
    public class TngDevice : IDeviceCommunicationManager
    {
        private readonly HostSettings _settings;

        public TngDevice(HostSettings settings)
        {
            _settings = settings;
        }

        public event EventHandler<ServerEventArgs> OnServerEvent;

        public DeviceServerResult GenerateServiceBundle(string path, string requestTargetDay)
        {
            if (!Directory.Exists(_settings.TngInstrumentFolder))
            {
                return new DeviceServerResult { IsSuccess = false, ErrorMessage = "no instrument files" };
            }
            var zip = Path.Combine(path, "TNG_" + (requestTargetDay ?? DateTime.Today.ToString("yyyy-MM-dd")) + ".zip");
            File.Delete(zip);
            ZipFile.CreateFromDirectory(_settings.TngInstrumentFolder, zip);
            OnServerEvent?.Invoke(this, new ServerEventArgs { ServerEventDetail = new ServerEventDetail { EventName = "ServiceBundleCompleted" } });
            return new DeviceServerResult { IsSuccess = true };
        }

        public DeviceServerResult DeRegister(DeviceCommunicationEventType eventType)
        {
            return new DeviceServerResult { IsSuccess = true };
        }
    }
}
