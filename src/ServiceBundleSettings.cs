/*
 * Mutable static values: the report and procedure-result day windows and a disk-space threshold
 * named in MB.
 */
namespace Brimerel.Agent.ServiceBundle
{
    public static class ServiceBundleSettings
    {
        public static int QECalibrationDaysConstant = 30;
        public static int QEProcedureResultsDaysConstant = 7;
        public static int MinDiskSpaceRequiredMB = 200;
    }
}
