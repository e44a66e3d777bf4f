using System;
using System.Collections.Generic;

namespace Brimerel.Agent.Service.Model.Instrument
{
    /// <summary>
    /// The mass spec the agent is configured for, and which instrument parts are present.
    /// </summary>
    public class WellKnownConfiguredMassSpec
    {
        public string EffectiveMSSerialNumber { get; set; }
        public bool IsFoundationInstalled { get; set; }
        public bool IsTngConfigured { get; set; }
        public bool IsExactiveConfigured { get; set; }
        public bool IsSiiConfigured { get; set; }
    }

    public class InstConfigured
    {
        public string Description { get; set; }
        public string InstrumentTypeDisplay { get; set; }
        public string SerialNumber { get; set; }
        public string DriverVersion { get; set; }
        public DateTime? LastCalibrationDate { get; set; }
        public string LastCalibrationDateComment { get; set; }
        public DateTime? LastTuneDate { get; set; }
    }

    /// <summary>
    /// The configured instruments, as last stored for the cloud.
    /// </summary>
    public class UpdateInstConfiguredRequest
    {
        public List<InstConfigured> Configured { get; set; }
        public string MSSerialNumber { get; set; }
    }
}
