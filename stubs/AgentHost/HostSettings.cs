// Stand-in for the agent host's settings and the managers that report the instrument PC's state
// (known mass spec, installed software, Chromeleon detection, configured instruments, connection
// allowed), all read from one host settings JSON file.
using System.Collections.Generic;
using System.IO;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Instrument;
using Brimerel.Agent.Service.Model.Util;
using Newtonsoft.Json;

namespace Brimerel.Agent.Host
{
    /// <summary>
    /// The host settings file. Relative folders are taken from the working directory.
    /// </summary>
    public class HostSettings
    {
        public string AgentRootFolder { get; set; } = "agent";
        public string CloudFolder { get; set; } = "cloud";
        public string TngInstrumentFolder { get; set; } = "tng";
        public TfcEnvironmentType TfcEnvironment { get; set; } = TfcEnvironmentType.PROD;
        public ICAgentToken Token { get; set; }
        public string ActiveTfcUsername { get; set; }
        public string ActiveTfcPrincipalId { get; set; }
        public WellKnownConfiguredMassSpec MassSpec { get; set; } = new WellKnownConfiguredMassSpec();
        public List<InstalledProgram> InstalledPrograms { get; set; } = new List<InstalledProgram>();
        public bool IsCmSystemDetected { get; set; }
        public UpdateInstConfiguredRequest ConfiguredInstruments { get; set; } = new UpdateInstConfiguredRequest { Configured = new List<InstConfigured>() };
        public bool IsConnectAllowed { get; set; } = true;
        public bool IsAlmanacEnabled { get; set; } = true;

        public static HostSettings Load(string path)
        {
            var settings = JsonConvert.DeserializeObject<HostSettings>(File.ReadAllText(path));
            settings.AgentRootFolder = Path.GetFullPath(settings.AgentRootFolder);
            settings.CloudFolder = Path.GetFullPath(settings.CloudFolder);
            settings.TngInstrumentFolder = Path.GetFullPath(settings.TngInstrumentFolder);
            return settings;
        }
    }

    public class InstrumentPcState : IKnownConfiguredManager, IInstalledSoftwareManager, ICMConfigurationManager,
        IUpdateInstrumentConfiguredToCloud, ICloudConnectionManager
    {
        private readonly HostSettings _settings;

        public InstrumentPcState(HostSettings settings)
        {
            _settings = settings;
        }

        public bool IsCmSystemDetected
        {
            get
            {
                return _settings.IsCmSystemDetected;
            }
        }

        public bool IsConnectAllowed
        {
            get
            {
                return _settings.IsConnectAllowed;
            }
        }

        public WellKnownConfiguredMassSpec GetWellKnownConfiguredMassSpec()
        {
            return _settings.MassSpec;
        }

        public BrimerelInstalledPrograms CollectBrimerelInstalledPrograms()
        {
            return new BrimerelInstalledPrograms { InstalledBrimerelPrograms = _settings.InstalledPrograms };
        }

        public UpdateInstConfiguredRequest GetLatestDataFromSQLite()
        {
            return _settings.ConfiguredInstruments;
        }
    }
}
