/*
 * Copies log and text files from the fixed XCLogsPath folder into the XCLogs folder of the bundle
 * tree, limited to the requested date range. GetXCLogFiles first decides whether the section
 * applies at all. It then sets the logger section, makes sure the target folder exists, and calls
 * CopyXCLogs. Any exception is logged as an MS-Warning and not rethrown.
 */
using System;
using System.IO;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleManagerXC : IServiceBundleManagerXC
    {
        private readonly IDirectoryManager _directoryManager;
        private readonly IFileManager _fileManager;
        private readonly IPathManager _pathManager;
        private readonly ICMConfigurationManager _cmConfigurationManager;
        private readonly IInstalledSoftwareManager _installedSoftwareManager;
        public ServiceBundleManagerXC(IDirectoryManager directoryManager, IFileManager fileManager, IPathManager pathManager, ICMConfigurationManager cmConfigurationManager, IInstalledSoftwareManager installedSoftwareManager)
        {
            _directoryManager = directoryManager;
            _fileManager = fileManager;
            _pathManager = pathManager;
            _cmConfigurationManager = cmConfigurationManager;
            _installedSoftwareManager = installedSoftwareManager;
        }

        public void GetXCLogFiles(IServiceBundleLogger sbLogger,
                BundleParameters bundleParams)
        {
            try
            {
                // The null-conditional makes this a nullable bool. It is null when no program list
                // is returned, otherwise whether any entry's SoftwareName equals the literal
                // exactly.
                var isXcaliburInstalled=_installedSoftwareManager.CollectBrimerelInstalledPrograms()?.InstalledBrimerelPrograms.Any(m => m.SoftwareName == "Xcalibur");
                // The section is skipped only on a CM system where the check is not true, so a
                // null result counts as not installed. Without a CM system the copy runs whatever
                // the check returned.
                if (_cmConfigurationManager.IsCmSystemDetected && isXcaliburInstalled != true)
                {
                    return;
                }
                sbLogger.ChangeSection("Xcalibur");
                if (bundleParams.Args.Testing_ThrowQEWarning && AgentServiceConfiguration.TfcEnvironment <= TfcEnvironmentType.UAT)
                {
                    throw new Exception("MS Service Bundle content is missing. Please check that your MS is upgraded to the newest Instrument Control Software.");
                }
                if (!_directoryManager.Exists(ServiceBundlePaths.XCToZip))
                {
                    _directoryManager.CreateDirectory(ServiceBundlePaths.XCToZip);
                }
                CopyXCLogs(bundleParams, sbLogger);
            }
            catch (Exception exception)
            {
                sbLogger.Error(exception, "MS-Warning");
            }
        }

        private void CopyXCLogs(BundleParameters bundleParams,
             IServiceBundleLogger sbLogger)
        {
            var directoryInfo = _directoryManager.GetDirectoryInfo(ServiceBundlePaths.XCLogsPath);
            // All files are listed and date-filtered first, with both day bounds on LastWriteTime
            // inclusive. The extension test inside the loop then decides which of them are copied.
            var fileInfos = _directoryManager.GetFilesFromDirectory(directoryInfo, "*.*")
                 .Where(i => i.LastWriteTime.Date >= bundleParams.StartDate
                    && i.LastWriteTime.Date <= bundleParams.EndDate)
                 .ToList();
            sbLogger.Progress($"Adding XC log files between {bundleParams.StartDate} and {bundleParams.EndDate} from {ServiceBundlePaths.XCLogsPath}",
                true, true);
            var fileCounter = 0;
            foreach (FileInfo fileInfo in fileInfos)
            {
                // The extension is matched in any case, as Windows names it, so ".LOG" and ".TXT"
                // files are copied too.
                if (fileInfo.FullName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                    || fileInfo.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    string destFile = _pathManager.Combine(ServiceBundlePaths.XCToZip, fileInfo.Name);
                    _fileManager.Copy(fileInfo.FullName, destFile, true);
                    fileCounter++;
                }
            }
            // The count covers only the copied files, not every file that passed the date filter.
            sbLogger.Progress(string.Format("Added {0} XC log files", fileCounter), false, false);
        }
    }
}
