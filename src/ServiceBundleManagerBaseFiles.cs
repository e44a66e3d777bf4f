/*
 * Assembles the base section of a service bundle. It first writes the bundle header into the
 * logger's in-memory manifest, then creates the base-files folder and fills it with text reports:
 * hardware and power state, the installed programs list and the configured instruments. It also
 * copies log folders into that folder. GetBaseFiles runs the steps in a fixed order and passes one
 * SystemInformation object through the system and program collectors, which store their string
 * lists on it. Each collector catches and logs its own exception, so one failing report does not
 * stop the rest. The manifest reaches disk only when a caller later invokes WriteManifestToDisk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Instrument;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleManagerBaseFiles : IServiceBundleManagerBaseFiles
    {
        private readonly IFileManager _fileManager;
        private readonly IDirectoryManager _directoryManager;
        private readonly IPathManager _pathManager;
        private readonly IInstalledSoftwareManager _installedSoftwareManager;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;

        #region Constructor

        public ServiceBundleManagerBaseFiles(IFileManager fileManager, IDirectoryManager directoryManager, IPathManager pathManager,
            IInstalledSoftwareManager installedSoftwareManager, IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud)
        {
            _fileManager = fileManager;
            _directoryManager = directoryManager;
            _pathManager = pathManager;
            _installedSoftwareManager = installedSoftwareManager;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Runs the whole base-files step. The report collectors catch their own errors, so later
        /// steps still run after one fails. The two log copy steps have no catch of their own: an
        /// exception while copying foundation logs goes to the outer catch, and agent logs are then
        /// skipped.
        /// </summary>
        public void GetBaseFiles(IServiceBundleLogger sbLogger, BundleParameters parameters, string sections, RequestSupportParams requestSupportParams)
        {
            try
            {
                // Add the manifest first, since we are waiting to write it out to disk until the bundle is complete.
                // This allows us to add messages as we go without worrying about threads asynchronously inserting messages at the wrong points throughout the complete bundle log.
                AddManifestMetadata(sbLogger, parameters, sections, requestSupportParams);

                // Switches the logger's current section before any collector logs progress or
                // errors.
                sbLogger.ChangeSection("Base Files");
                // ServiceBundlePaths.BaseFiles is the folder every report below is written into,
                // so it is created before any collector runs.
                var toFileName = ServiceBundlePaths.BaseFiles;

                //Creating a directory
                if (!_directoryManager.Exists(toFileName))
                {
                    _directoryManager.CreateDirectory(toFileName);
                }

                // Shared by AddSystemInformation and CollectBrimerelInstalledPrograms, which each
                // store their string lists on it.
                var systemInformation = new SystemInformation();

                sbLogger.Progress("collecting system information", true, true);
                AddSystemInformation(toFileName, systemInformation, sbLogger);
                sbLogger.Progress("collecting Brimerel installed software list", true, true);
                CollectBrimerelInstalledPrograms(toFileName, systemInformation, sbLogger);
                sbLogger.Progress("collecting currently configured instruments", true, true);
                CollectInstrumentConfiguration(toFileName, sbLogger);
                sbLogger.Progress("collecting foundation logs", true, true);
                CopyFoundationLogs();
                sbLogger.Progress("collecting agent logs", true, true);
                CopyAgentLogs();
            }
            catch (Exception ex)
            {
                sbLogger.Error(ex, "BaseFiles-Warning");
            }
        }

        /// <summary>
        /// Only appends lines to sbLogger.Manifest; nothing is written to disk here. When
        /// requestSupportParams is null, the ?. operator yields null and string concatenation turns
        /// it into empty text, so the last two lines end with just their labels.
        /// </summary>
        private void AddManifestMetadata(IServiceBundleLogger sbLogger, BundleParameters parameters, string sections, RequestSupportParams requestSupportParams)
        {
            // Set initial manifest data
            sbLogger.Manifest.AddLine("===========================================");
            sbLogger.Manifest.AddLine("Brimerel Almanac Service Bundle");
            sbLogger.Manifest.AddLine("Bundle Log");
            sbLogger.Manifest.AddLine("===========================================");
            sbLogger.Manifest.AddLine("Agent Version: " + AgentAssemblyVersion.CurrentAppVersion());
            sbLogger.Manifest.AddLine("MS Serial Number: " + parameters.MSSerialNumber);
            sbLogger.Manifest.AddLine("Brimerel Fisher Cloud Device Name: " + parameters.SysadexDeviceName);
            sbLogger.Manifest.AddLine("Brimerel Fisher Cloud Device Id: " + parameters.SysadexDeviceId);
            sbLogger.Manifest.AddLine($"Generating Service bundle for: {sections}");
            // Looks the local zone up by its own id and prints that id, which is the system name
            // of the local time zone.
            sbLogger.Manifest.AddLine($"Time Zone: {TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id).Id}");
            // Local time, formatted with the current culture, which matches the time zone printed
            // just above.
            sbLogger.Manifest.AddLine($"Service bundle generation started: {DateTime.Now}");
            sbLogger.Manifest.AddBlankLine();
            sbLogger.Manifest.AddHeader("Bundle Parameters");
            sbLogger.Manifest.AddHeader("Requested target day: " + parameters.Args.RequestTargetDay);
            sbLogger.Manifest.AddLine("Include number of days prior to target day: " + parameters.RequestNumberOfDays);
            sbLogger.Manifest.AddBlankLine();
            sbLogger.Manifest.AddHeader("Request Support Parameters");
            sbLogger.Manifest.AddHeader("Symptom Category: " + requestSupportParams?.SymptomCategory);
            sbLogger.Manifest.AddHeader("Description: " + requestSupportParams?.Description);
        }

        /// <summary>
        /// Writes every manifest line collected so far to "service bundle.log" in the ToZip folder.
        /// Call it only after all bundle steps have logged, because lines added later are not in
        /// the file unless it is called again.
        /// </summary>
        public void WriteManifestToDisk(IServiceBundleManifest manifest)
        {
            var toFileName = _pathManager.Combine(ServiceBundlePaths.ToZip, "service bundle.log");
            _fileManager.WriteAllLines(toFileName, manifest.Lines);
        }

        /// <summary>
        /// Builds SystemInformation.txt in memory and writes it in one call at the end, so an
        /// exception anywhere along the way leaves no file and is only logged. The WMI lists it
        /// extracts are also stored on systemInformation for the caller.
        /// </summary>
        private void AddSystemInformation(string folderPath, SystemInformation systemInformation, IServiceBundleLogger sbLogger)
        {
            var fileToWrite = _pathManager.Combine(folderPath, "SystemInformation.txt");
            var managementClasses = new List<string>();
            try
            {
                // Lists the WMI class names starting with Win32_ that exist on this machine. Each
                // section below queries its class only when the name is in this list, so an absent
                // class is skipped instead of failing its query.
                using (var managementClassQuery = new ManagementObjectSearcher("SELECT * FROM meta_class WHERE __CLASS LIKE 'Win32_%'"))
                using (var managementClassObjects = managementClassQuery.Get())
                {
                    foreach (var managementObj in managementClassObjects)
                    {
                        var managementClassName = managementObj["__CLASS"].ToString();
                        managementClasses.Add(managementClassName);
                    }
                }
                var fileContentBuilder = new StringBuilder();
                AppendHeader(fileContentBuilder, "System Information");
                fileContentBuilder.AppendLine("ComputerName :" + Environment.MachineName);

                #region WmiClasses

                if (managementClasses.Contains("Win32_ComputerSystem"))
                {
                    // Only the first returned object is reported, with Manufacturer, Model,
                    // Description and SystemType joined by commas.
                    var computerSystem = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_ComputerSystem", cs => $"{cs["Manufacturer"]}, {cs["Model"]}, {cs["Description"]}, {cs["SystemType"]}");
                    if (computerSystem.Count > 0)
                        fileContentBuilder.AppendLine("ComputerModel :" + computerSystem[0]);
                    // A second query for the user name. When the property is null, the line still
                    // appears with an empty value.
                    computerSystem = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_ComputerSystem", cs => cs["UserName"]?.ToString());
                    if (computerSystem.Count > 0)
                        fileContentBuilder.AppendLine("UserName :" + computerSystem[0]);
                }

                if (managementClasses.Contains("Win32_BIOS"))
                {
                    // BIOSVersion is a string array. With one entry the line shows "BIOS Version:
                    // " and that entry. With two or more it shows the first two joined by " - ":
                    // entries A, B and C give "A - B", and C is dropped.
                    var computerBiosVersion = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_BIOS",
                                                bios => ((string[])bios["BIOSVersion"]).Length <= 1 ? "BIOS Version: " + ((string[])bios["BIOSVersion"])[0] : ((string[])bios["BIOSVersion"])[0] + " - " + ((string[])bios["BIOSVersion"])[1]);
                    if (computerBiosVersion.Count > 0)
                        fileContentBuilder.AppendLine("Bios Info :" + computerBiosVersion[0]);
                }

                if (managementClasses.Contains("Win32_OperatingSystem"))
                {
                    systemInformation.OperatingSystemDetails = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_OperatingSystem", os => $"{os["name"]}, {os["version"]}, {os["csname"]}");
                    // Only the first operating system entry is printed. Service pack and bit width
                    // come from Environment rather than WMI.
                    fileContentBuilder.AppendLine("OperatingSystemDetails :" + systemInformation.OperatingSystemDetails[0]);
                    fileContentBuilder.AppendLine("OperatingSystemServicePack :" + Environment.OSVersion.ServicePack);
                    fileContentBuilder.AppendLine("OperatingSystemBitType :" + (Environment.Is64BitOperatingSystem ? "64 Bit" : "32 Bit"));
                }

                if (managementClasses.Contains("Win32_LogicalDisk"))
                {
                    // Each missing property except deviceid falls back to "unknown". Sizes are
                    // bytes divided by 1024 three times with integer division, so 500107862016
                    // bytes prints as 465 GB and anything under 1 GiB prints as 0 GB.
                    systemInformation.LogicalDisks = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_LogicalDisk", disk =>
                    {
                        return "DriveName: " + disk["deviceid"] +
                        ", VolumeName: " + (disk["volumename"] ?? "unknown") +
                        ", FileSystem: " + (disk["filesystem"] ?? "unknown") +
                        ", Description: " + (disk["description"] ?? "unknown") +
                        ", FreeSpace: " + (disk["freespace"] == null ? "unknown" : (Convert.ToInt64(disk["freespace"]) / 1024 / 1024 / 1024) + " GB") +
                        ", Size: " + (disk["size"] == null ? "unknown" : (Convert.ToInt64(disk["size"]) / 1024 / 1024 / 1024) + " GB");
                    });

                    // Disks are numbered from 1 in the order the query returned them.
                    for (int i = 0; i < systemInformation.LogicalDisks.Count; i++)
                    {
                        fileContentBuilder.AppendLine(string.Format("LogicalDisk/ROM {0}:", i + 1) + systemInformation.LogicalDisks[i]);
                    }
                }

                if (managementClasses.Contains("Win32_PhysicalMemory"))
                {
                    // Capacity is truncated to whole GB the same way as disk sizes, so an
                    // 8589934592-byte module prints as 8 GB.
                    systemInformation.PhysicalMemory = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_PhysicalMemory", memory =>
                    {
                        return "Manufacturer: " + (memory["Manufacturer"] ?? "unknown") +
                               ", Capacity: " + (memory["Capacity"] == null ? "unknown" : (Convert.ToInt64(memory["Capacity"]) / 1024 / 1024 / 1024) + " GB") +
                               ", Speed: " + (memory["speed"] ?? "unknown") +
                               "";

                    });
                    for (int i = 0; i < systemInformation.PhysicalMemory.Count; i++)
                    {
                        fileContentBuilder.AppendLine(string.Format("PhysicalMemory/RAM {0} :", i + 1) + systemInformation.PhysicalMemory[i]);
                    }
                }

                if (managementClasses.Contains("Win32_Processor"))
                {
                    systemInformation.ProcessorInfo = BaseFiles_SystemManagementHelper.ManagementInformationExtractor("Win32_Processor", processor =>
                    {
                        return "Processor Name: " + processor["name"] +
                               ", NumberOfCores: " + (processor["NumberOfCores"] ?? "unknown") +
                               ", NumberOfLogicalProcessors: " + (processor["NumberOfLogicalProcessors"] ?? "unknown") +
                               ", Description: " + (processor["Description"] ?? "unknown") +
                               "";
                    });
                    // Each processor object gets its own line, numbered from 1.
                    for (int i = 0; i < systemInformation.ProcessorInfo.Count; i++)
                    {
                        fileContentBuilder.AppendLine(string.Format("Process {0} :", i + 1) + systemInformation.ProcessorInfo[i]);
                    }
                }

                #endregion WmiClasses

                #region PowerInformation

                var powerInformation = BaseFiles_PowerHelper.CurrentStatus;
                fileContentBuilder.AppendLine("Power Plan  :" + powerInformation.Plan.ToString());
                fileContentBuilder.AppendLine("Power Source  :" + powerInformation.Source);
                fileContentBuilder.AppendLine("Remaining Battery LifeTime  :" + powerInformation.RemainingBatteryLifeTime.ToString());
                fileContentBuilder.AppendLine("BatteryAvialable  :" + powerInformation.BatteryAvailable.ToString());
                fileContentBuilder.AppendLine("Battery Charge State  :" + powerInformation.BatteryChargeState.ToString());
                fileContentBuilder.AppendLine("Charging State  :" + powerInformation.BatteryIsCharging.ToString());
                fileContentBuilder.AppendLine("Battery Percent Left  :" + powerInformation.BatteryPercentLeft.ToString() + " %");

                #endregion PowerInformation

                _fileManager.WriteAllText(fileToWrite, fileContentBuilder.ToString());
            }
            catch (Exception ex)
            {
                sbLogger.Error(ex, "BaseFiles-Warning");
            }
        }

        /// <summary>
        /// Writes InstrumentConfiguration.txt with one block per configured instrument from the
        /// latest data that _updateInstrumentConfiguredToCloud returns, then the primary MS serial
        /// number. Description and type are printed for every instrument, and the remaining fields
        /// only when they have a value. Any exception, including one while reading the data, is
        /// logged and leaves the file unwritten.
        /// </summary>
        private void CollectInstrumentConfiguration(string baseFilesPath, IServiceBundleLogger sbLogger)
        {
            try
            {
                var outputPath = _pathManager.Combine(baseFilesPath, "InstrumentConfiguration.txt");

                var contentBuilder = new StringBuilder();
                UpdateInstConfiguredRequest cloudData = _updateInstrumentConfiguredToCloud.GetLatestDataFromSQLite();

                AppendHeader(contentBuilder, "Instrument Configuation");
                // make sure we are not writing 'null' for a missing brimerel valuse
                foreach (var instConfigured in cloudData.Configured)
                {
                    contentBuilder.AppendLine("Instrument:     " + instConfigured.Description);
                    contentBuilder.AppendLine("Type:           " + instConfigured.InstrumentTypeDisplay);
                    if (!string.IsNullOrWhiteSpace(instConfigured.SerialNumber))
                        contentBuilder.AppendLine("Serial Number:  " + instConfigured.SerialNumber);
                    if (!string.IsNullOrWhiteSpace(instConfigured.DriverVersion))
                        contentBuilder.AppendLine("Driver Version: " + instConfigured.DriverVersion);
                    if (instConfigured.LastCalibrationDate != null)
                        contentBuilder.AppendLine(string.Format("Last calibration date: {0}", instConfigured.LastCalibrationDate));
                    if (!string.IsNullOrWhiteSpace(instConfigured.LastCalibrationDateComment))
                        contentBuilder.AppendLine("Calibration comment: " + instConfigured.LastCalibrationDateComment);
                    if (instConfigured.LastTuneDate != null)
                        contentBuilder.AppendLine(string.Format("Last tune date:{0}", instConfigured.LastTuneDate));

                    // Two blank lines separate one instrument block from the next.
                    contentBuilder.AppendLine().AppendLine();
                }

                contentBuilder.AppendLine();
                // The serial number footer is left out when the value is blank.
                if (!string.IsNullOrWhiteSpace(cloudData.MSSerialNumber))
                    contentBuilder.AppendLine("Primary MS Serial Number used for service bundle:  " + cloudData.MSSerialNumber);

                _fileManager.WriteAllText(outputPath, contentBuilder.ToString());
            }
            catch (Exception ex)
            {
                sbLogger.Error(ex, "BaseFiles-Warning");
            }
        }

        /// <summary>
        /// Turns each installed program into a "name, version, installed date" line and stores the
        /// sorted list on systemInformation, replacing any earlier list. It then writes the list
        /// under an Installed Programs header.
        /// </summary>
        private void CollectBrimerelInstalledPrograms(string baseFilesPath, SystemInformation systemInformation, IServiceBundleLogger sbLogger)
        {
            try
            {
                var outputPath = _pathManager.Combine(baseFilesPath, "InstalledBrimerelSoftware.txt");
                var contentBuilder = new StringBuilder();

                systemInformation.InstalledBrimerelPrograms = new List<string>();
                foreach (var program in _installedSoftwareManager.CollectBrimerelInstalledPrograms().InstalledBrimerelPrograms)
                {
                    systemInformation.InstalledBrimerelPrograms.Add(program.SoftwareName + ", " + program.Version + ", " + program.InstalledDate);
                }
                // Because the name leads each line, sorting the whole strings orders by program
                // name first, then version. List.Sort uses the default culture-aware string
                // comparison.
                systemInformation.InstalledBrimerelPrograms.Sort();

                AppendHeader(contentBuilder, "Installed Programs");
                systemInformation.InstalledBrimerelPrograms.ForEach(item =>
                {
                    contentBuilder.AppendLine(item);
                });
                _fileManager.WriteAllText(outputPath, contentBuilder.ToString());
            }
            catch (Exception ex)
            {
                sbLogger.Error(ex, "BaseFiles-Warning");
            }
        }

        /// <summary>
        /// Every report file starts with this five-line banner: rule, title, section title, rule
        /// and a blank line. A null title becomes an empty line, so the banner keeps its shape.
        /// </summary>
        private void AppendHeader(StringBuilder sbuilder, string sectionTitle)
        {
            sbuilder.AppendLine("===========================================");
            sbuilder.AppendLine("Brimerel Almanac Service Bundle");
            sbuilder.AppendLine(sectionTitle ?? "");
            sbuilder.AppendLine("===========================================");
            sbuilder.AppendLine();
        }

        /// <summary>
        /// Copies foundation logs into their own base-files subfolder, but only when
        /// ICAgentSettingsInstance reports foundation as installed.
        /// </summary>
        private void CopyFoundationLogs()
        {
            if (!ICAgentSettingsInstance.IsFoundationInstalled)
            {
                //nothing to do if foundation isn't installed
                return;
            }

            _directoryManager.CreateDirectory(ServiceBundlePaths.BaseFilesFoundationLogs);
            CopyFiles(ServiceBundlePaths.FounationLogsPath, ServiceBundlePaths.BaseFilesFoundationLogs);
        }

        /// <summary>
        /// Copies the agent log folder first. Its installer subfolder then goes to a separate
        /// destination only when it exists, and that existence check uses System.IO directly rather
        /// than _directoryManager.
        /// </summary>
        private void CopyAgentLogs()
        {
            _directoryManager.CreateDirectory(ServiceBundlePaths.BaseFilesAgentLogs);
            CopyFiles(ICAgentPaths.CloudAgentLogPath(), ServiceBundlePaths.BaseFilesAgentLogs);
            string installerDir = System.IO.Path.Combine(ICAgentPaths.CloudAgentLogPath(), "installer");
            if (System.IO.Directory.Exists(installerDir))
            {
                _directoryManager.CreateDirectory(ServiceBundlePaths.BaseFilesAgentInstallerLogs);
                CopyFiles(installerDir, ServiceBundlePaths.BaseFilesAgentInstallerLogs);
            }
        }

        /// <summary>
        /// Copies each file that GetFiles returns for sourcePath into destPath under the same file
        /// name, overwriting any file already there, so a rerun leaves one copy of each. Both
        /// callers create destPath before calling.
        /// </summary>
        private void CopyFiles(string sourcePath, string destPath)
        {
            var files = _directoryManager.GetFiles(sourcePath);
            foreach (var file in files)
            {
                var filename = _pathManager.GetFileName(file);
                var destFile = _pathManager.Combine(destPath, filename);
                _fileManager.Copy(file, destFile, true);
            }
        }

        #endregion Public Methods
    }
}
