/*
 * Declares shared string constants: three warning keys and one tag for service bundles.
 */
namespace Brimerel.Agent.ServiceBundle
{
  public static class ServiceBundleConstants
  {
    public const string BaseFilesWarningKey = "BaseFiles-Warning";
    public const string MSWarningKey = "MS-Warning";
    public const string LCWarningKey = "LC-Warning";
    public const string ServiceBundleTag = "SB";
  }
}
