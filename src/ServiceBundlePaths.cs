/*
 * Defines where bundle content is staged and where it is read from. Getters built on
 * ICAgentPaths.ICAgentRootFolder rebuild their path on every read. The static fields at the end
 * are computed once when the type is first used, and keep the root folder value from that moment.
 * Everything to be packaged sits under ToZip; for example, ExactiveToZipLogs is
 * root\TMP\Zip\QExactive\Logs. The source folders are fixed absolute paths, and the Exactive
 * manager picks the WithXc variants when its install check is true.
 */
using System.IO;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.ServiceBundle
{
    public static class TNGPaths
    {
        /// <summary>
        /// Returned as is and never combined with the root folder.
        /// </summary>
        public static string TNGServiceEventPath
        {
            get
            {
                return "agent/inst/tng/events";
            }
        }
    }
    public static class ServiceBundlePaths
    {
        public static string ServiceBundleRoot
        {
            get
            {
                return Path.Combine(ICAgentPaths.ICAgentRootFolder,
                            "ServiceBundle");
            }
        }

        public static string ShareFilesWithService
        {
            get
            {
                return Path.Combine(ICAgentPaths.ICAgentRootFolder,
                     "ShareFilesWithService");
            }
        }

        public static string ShareFilesWithServiceToZip
        {
            get
            {
                return Path.Combine(ShareFilesWithService, "ToZip");
            }
        }

        /// <summary>
        /// Parent of both the raw dump folders and the Zip staging folder, so the dumps stay
        /// outside what is staged under ToZip.
        /// </summary>
        public static string TempWorkingFolder
        {
            get
            {
                return Path.Combine(ICAgentPaths.ICAgentRootFolder,
                "TMP");
            }
        }
        public static string ToZip
        {
            get
            {
                return Path.Combine(TempWorkingFolder,
                    "Zip");
            }
        }
        public static string IqReportsPath
        {
            get
            {
                return "C:\\Program Files\\Brimerel\\IQ Reports";
            }
        }
        public static string IqReportsPathx86
        {
            get
            {
                return "C:\\Program Files (x86)\\Brimerel\\IQ Reports";
            }
        }
        public static string TNGDump
        {
            get
            {
                return Path.Combine(TempWorkingFolder,
                    "TNGDump");
            }
        }
        public static string SIIDump
        {
            get
            {
                return Path.Combine(TempWorkingFolder,
                    "SIIDump");
            }
        }
        public static string SSRDump
        {
            get
            {
                return Path.Combine(TempWorkingFolder,
                    "SSRDump");
            }
        }
        public static string ExactiveToZip
        {
            get
            {
                return Path.Combine(ToZip,
                    "QExactive");
            }
        }      

        public static string UdaDevicesDump
        {
            get
            {
                return Path.Combine(TempWorkingFolder,
                    "UDADevices");
            }
        }

        public static string UdaDevicesToZip
        {
            get
            {
                return Path.Combine(ToZip,
                            "UDADevices");
            }
        }

        public static string XCToZip
        {
            get
            {
                return Path.Combine(ToZip,
                   "XCLogs");
            }
        }

        public static string TngToZip
        {
            get
            {
                return Path.Combine(ToZip, "TNG");
            }
        }


        public static string FounationLogsPath
        {
            get
            {
                return "C:\\Program Files\\Brimerel\\Foundation\\LOG";
            }
        }
        public static string ExactiveLogsPathWithXc
        {
            get
            {
                return "C:\\Xcalibur\\system\\Exactive\\Log";
            }
        }
        /// <summary>
        /// Unlike its neighbours, this holds registry key text rather than a folder, and it is a
        /// mutable public field rather than a getter.
        /// </summary>
        public static string BrimerelRegistryKeyPath = "SOFTWARE\\WOW6432Node\\Daltelix\\XCalibur\\Devices\\";
        public static string ExactivePdfReportsPathWithXc
        {
            get
            {
                return "C:\\Xcalibur\\system\\Exactive\\instrument\\reports";
            }
        }
        public static string ExactiveProcedureResultsPathWithXc
        {
            get
            {
                return "C:\\Xcalibur\\system\\Exactive\\instrument\\Procedure_results";
            }
        }
        public static string ExactiveLogsPath
        {
            get
            {
                // This log source is the install folder itself, with no Log subfolder. The report
                // and procedure-result sources sit beneath it.
                return "C:\\Program Files (x86)\\Brimerel\\Exactive";
            }
        }
        public static string ExactivePdfReportsPath
        {
            get
            {
                return "C:\\Program Files (x86)\\Brimerel\\Exactive\\instrument\\reports";
            }
        }
        public static string ExactiveProcedureResultsPath
        {
            get
            {
                return "C:\\Program Files (x86)\\Brimerel\\Exactive\\instrument\\Procedure_results";
            }
        }
        public static string XCLogsPath
        {
            get
            {
                return "C:\\ProgramData\\Brimerel\\Xcalibur\\Logs";
            }
        }

        public static string CMInstrumentConfigurationPath = "C:\\ProgramData\\Mivotor\\Chromeleon\\Instrument Configuration Reports";

        /// <summary>
        /// Static fields initialize in textual order. BaseFiles must stay above the fields built
        /// from it, and BaseFilesAgentLogs above BaseFilesAgentInstallerLogs. Otherwise
        /// Path.Combine receives null and the type initializer throws.
        /// </summary>
        public static string BaseFiles = Path.Combine(ToZip,
            "BaseFiles");
        public static string BaseFilesFoundationLogs = Path.Combine(BaseFiles, "FoundationLogs");
        public static string BaseFilesAgentLogs = Path.Combine(BaseFiles, "AgentLogs");
        public static string BaseFilesAgentInstallerLogs = Path.Combine(BaseFilesAgentLogs, "Installer");
        public static string BaseFilesIQReports = Path.Combine(BaseFiles, "IQReports");

        /// <summary>
        /// The support ticket JSON is written here, so it is zipped along with the rest.
        /// </summary>
        public static string RequestSupport = Path.Combine(ToZip, "RequestSupport");

        /// <summary>
        /// ExactiveToZip is a getter, so these fields read the root folder once, when the type
        /// initializes. A root changed later moves ExactiveToZip but not these three subfolders.
        /// </summary>
        public static string ExactiveToZipLogs = Path.Combine(ExactiveToZip,
            "Logs");
        public static string ExactiveToZipReports = Path.Combine(ExactiveToZip,
            "Reports");

        public static string ExactiveToZipProcedureResults = Path.Combine(ExactiveToZip,
            "Procedure_results");
    }
}
