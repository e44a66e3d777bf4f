/*
 * Declares enums for power source, battery charge level, device on/off state and power plan, each
 * with an Unknown member.
 */
using System.Management;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.ServiceBundle
{
  public enum PowerSource
  {
    Battery,
    PluggedIn,
    Unknown
  }

  public enum BatteryChargeState
  {
    Normal,
    High,
    Low,
    Critical,
    Unknown
  }

  public enum DeviceState
  {
    /// <summary>
    /// Unknown is first here, so a default DeviceState is Unknown.
    /// </summary>
    Unknown,
    On,
    Off
  }

  public enum PowerPlan
  {
    HighPerformance,
    PowerSaver,
    Balanced,
    Unknown
  }
}
