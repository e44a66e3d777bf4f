/*
 * Gathers instrument log, PDF report and procedure-result files into three subfolders under
 * ServiceBundlePaths.ExactiveToZip for the service bundle. GetExactiveFiles is the only public
 * entry. It sets the logger section and makes sure the target root exists. It then runs the log,
 * report and procedure-result copies in that order, inside one try block. Each copy picks its
 * source folder from _xcaliburInstalled, which the constructor fixes once, and filters files by
 * the date of their last write. An exception in any step stops the remaining copies and is logged
 * as an MS-Warning rather than rethrown, so the caller's bundle run continues.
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
    public class ServiceBundleManagerExactive : IServiceBundleManagerExactive
    {
        private readonly IDirectoryManager _directoryManager;
        private readonly IFileManager _fileManager;
        private readonly IPathManager _pathManager;
        private readonly IInstalledSoftwareManager _installedSoftwareManager;
        /// <summary>
        /// Computed once in the constructor. ServiceBundleModule registers this class as a single
        /// instance, so a program installed or removed after the container builds this manager is
        /// not reflected here.
        /// </summary>
        private readonly bool _xcaliburInstalled;

        public ServiceBundleManagerExactive(IDirectoryManager directoryManager, IFileManager fileManager, IPathManager pathManager, IInstalledSoftwareManager installedSoftwareManager)
        {
            _directoryManager = directoryManager;
            _fileManager = fileManager;
            _pathManager = pathManager;
            _installedSoftwareManager = installedSoftwareManager;
            _xcaliburInstalled = GetXcaliburIsInstalled();
        }

        private bool GetXcaliburIsInstalled()
        {
            // True when any collected program has a SoftwareName exactly equal to the literal,
            // compared case-sensitively. The result chooses the WithXc source folders in all three
            // copy steps, and an exception here propagates out of the constructor.
            return _installedSoftwareManager.CollectBrimerelInstalledPrograms().InstalledBrimerelPrograms.Any(m => m.SoftwareName == "Xcalibur");
        }

        public void GetExactiveFiles(IServiceBundleLogger sbLogger,
           BundleParameters bundleParams)
        {
            try
            {
                sbLogger.ChangeSection("Exactive");
                // The test flag raises the warning only where the environment value is at or below
                // UAT. The throw is caught below and logged like a real failure, so all three
                // copies are skipped.
                if (bundleParams.Args.Testing_ThrowQEWarning && AgentServiceConfiguration.TfcEnvironment <= TfcEnvironmentType.UAT)
                {
                    throw new Exception("MS Service Bundle content is missing. Please check that your MS is upgraded to the newest Instrument Control Software.");
                }

                if (!_directoryManager.Exists(ServiceBundlePaths.ExactiveToZip))
                {
                    _directoryManager.CreateDirectory(ServiceBundlePaths.ExactiveToZip);
                }
                CopyExactiveLogs(bundleParams, sbLogger);
                CopyExactiveReports(bundleParams, sbLogger);
                CopyExactiveProcedureResults(bundleParams, sbLogger);
            }
            catch (Exception exception)
            {
                sbLogger.Error(exception, "MS-Warning");
            }
        }

        private void CopyExactiveLogs(BundleParameters bundleParams,
           IServiceBundleLogger sbLogger)
        {
            if (!_directoryManager.Exists(ServiceBundlePaths.ExactiveToZipLogs))
            {
                _directoryManager.CreateDirectory(ServiceBundlePaths.ExactiveToZipLogs);
            }
            var logPath = _xcaliburInstalled ? ServiceBundlePaths.ExactiveLogsPathWithXc : ServiceBundlePaths.ExactiveLogsPath;
            var directoryInfo = _directoryManager.GetDirectoryInfo(logPath);
            // Both bounds are inclusive and compare only the calendar day of LastWriteTime. With
            // StartDate D1 and EndDate D2, a file written late on D2 is taken, while one written
            // the day before D1 is not.
            var fileInfos = _directoryManager.GetFilesFromDirectory(directoryInfo, "*.log")
                 .Where(i => i.LastWriteTime.Date >= bundleParams.StartDate && i.LastWriteTime.Date <= bundleParams.EndDate)
                 .ToList();
            sbLogger.Progress($"Adding QExactive log files between {bundleParams.StartDate} and {bundleParams.EndDate} from {logPath}",
                true, true);
            var fileCounter = 0;
            foreach (FileInfo fileInfo in fileInfos)
            {
                string destFile = _pathManager.Combine(ServiceBundlePaths.ExactiveToZipLogs, fileInfo.Name);
                // Files keep their names in one flat folder. The overwrite flag lets a repeated
                // run replace earlier copies instead of failing on them.
                _fileManager.Copy(fileInfo.FullName, destFile, true);
                fileCounter++;
            }
            sbLogger.Progress(string.Format("Added {0} QExactive log files", fileCounter), false, false);
        }

        private void CopyExactiveReports(BundleParameters bundleParams,
           IServiceBundleLogger sbLogger)
        {
            if (!_directoryManager.Exists(ServiceBundlePaths.ExactiveToZipReports))
            {
                _directoryManager.CreateDirectory(ServiceBundlePaths.ExactiveToZipReports);
            }
            var reportPath = _xcaliburInstalled ? ServiceBundlePaths.ExactivePdfReportsPathWithXc : ServiceBundlePaths.ExactivePdfReportsPath;
            var directoryInfo = _directoryManager.GetDirectoryInfo(reportPath);
            // The report window ignores StartDate and always reaches QECalibrationDaysConstant
            // days back from EndDate. With the default 30 and EndDate D, PDFs last written from
            // D-30 through D are taken, which is 31 calendar days inclusive.
            var startDate = bundleParams.EndDate.AddDays(-ServiceBundleSettings.QECalibrationDaysConstant);
            var endDate = bundleParams.EndDate;
            sbLogger.Progress($"Adding QExactive report files between {startDate} and {endDate} from {reportPath}",
                true, true);
            var fileInfos = _directoryManager.GetFilesFromDirectory(directoryInfo, "*.pdf")
                 .Where(i => i.LastWriteTime.Date >= startDate && i.LastWriteTime.Date <= bundleParams.EndDate)
                 .ToList();

            var fileCounter = 0;
            foreach (FileInfo fileInfo in fileInfos)
            {
                string destFile = _pathManager.Combine(ServiceBundlePaths.ExactiveToZipReports, fileInfo.Name);
                _fileManager.Copy(fileInfo.FullName, destFile, true);
                fileCounter++;
            }
            sbLogger.Progress(string.Format("Copied {0} QExactive report files", fileCounter), false, false);
        }

        private void CopyExactiveProcedureResults(BundleParameters bundleParams,
           IServiceBundleLogger sbLogger)
        {
            var procedureResultPath = _xcaliburInstalled ? ServiceBundlePaths.ExactiveProcedureResultsPathWithXc : ServiceBundlePaths.ExactiveProcedureResultsPath;

            // Unlike logs and reports, a missing source folder is skipped here without any
            // progress line and without creating the target folder.
            if (_directoryManager.Exists(procedureResultPath))
            {
                if (!_directoryManager.Exists(ServiceBundlePaths.ExactiveToZipProcedureResults))
                {
                    _directoryManager.CreateDirectory(ServiceBundlePaths.ExactiveToZipProcedureResults);
                }

                // Uses the shorter QEProcedureResultsDaysConstant window, 7 by default, also
                // anchored on EndDate. Only the bounds are passed on; the date filtering itself
                // happens inside CopyDirectoryFiles.
                var startDate = bundleParams.EndDate.AddDays(-ServiceBundleSettings.QEProcedureResultsDaysConstant);
                var endDate = bundleParams.EndDate;
                sbLogger.Progress($"Adding QExactive Procedure Results files between {startDate} and {endDate} from {procedureResultPath}",
                    true, true);
                _directoryManager.CopyDirectoryFiles(procedureResultPath, ServiceBundlePaths.ExactiveToZipProcedureResults, startDate, endDate);
                sbLogger.Progress("Copied QExactive Procedure Results files", false, false);
            }
        }
    }
}
