/*
 * Adds an LC system status report to the service bundle. It decides which of two system kinds is
 * set up: SII from a registry subkey, or SSR from the CM configuration manager. It then runs the
 * status report executable through cmd with a dump folder as its output path, and extracts the zip
 * files from the first subfolder of that dump into a ToZip folder named after the system kind.
 * While the external process runs, a background task watches the shared _isRunning flag and sends
 * a status message every 20 seconds. Errors are caught and logged as LC-Warning.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleManagerChrome : IServiceBundleManagerChrome
    {
        private readonly IFileManager _fileManager;
        private readonly IDirectoryManager _directoryManager;
        private readonly IPathManager _pathManager;
        private readonly IZipFileManager _zipFileManager;
        private readonly IServiceBundleLogbookManager _serviceBundleLogbookManager;
        private readonly ICMConfigurationManager _cmConfigurationManager;
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Shared with the background status task. GetSsrReport sets it while the external process
        /// runs, and the task stops once it reads false.
        /// </summary>
        private bool _isRunning = false;

        #region Constructor

        public ServiceBundleManagerChrome(IDirectoryManager directoryManager, IFileManager fileManager, IPathManager pathManager, IZipFileManager zipFileManager,
            IServiceBundleLogbookManager serviceBundleLogbookManager, ICMConfigurationManager cmConfigurationManager, IProgressNotifier progressNotifier)
        {
            _directoryManager = directoryManager;
            _fileManager = fileManager;
            _pathManager = pathManager;
            _zipFileManager = zipFileManager;
            _serviceBundleLogbookManager = serviceBundleLogbookManager;
            _cmConfigurationManager = cmConfigurationManager;
            _progressNotifier = progressNotifier;
        }

        #endregion Constructor

        #region Private methods

        /// <summary>
        /// The registry check wins when both kinds are present, and an empty string means neither
        /// is configured. It is evaluated again on each call, including once per status message.
        /// </summary>
        private string GetConfiguredSystem()
        {
            if (IsSiiXcaliburConfiguredInRegistry())
                return "SII";
            else if (_cmConfigurationManager.IsCmSystemDetected)
                return "SSR";
            else
                return "";
        }

        /// <summary>
        /// Any value other than "SII" maps to the SSR dump folder. GetSsrReport returns before
        /// reaching this when no system is configured.
        /// </summary>
        private string GetSbDumpPath()
        {
            if (GetConfiguredSystem().Equals("SII"))
                return ServiceBundlePaths.SIIDump;
            else
                return ServiceBundlePaths.SSRDump;
        }

        #endregion Private methods

        #region Chromeleon Methods

        /// <summary>
        /// The quoted form goes on the cmd command line because the path contains spaces; the
        /// unquoted form below is the one passed to File.Exists.
        /// </summary>
        private const string _SSRExecutablePath = "\"C:\\Program Files (x86)\\Brimerel\\Chromeleon\\bin\\SystemStatusReport.exe\"";
        private const string _SSRPathCheck = "C:\\Program Files (x86)\\Brimerel\\Chromeleon\\bin\\SystemStatusReport.exe";

        public void GetSsrReport(IServiceBundleLogger sbLogger, BundleParameters bundleParams)
        {
            try
            {
                var configuredSystem = GetConfiguredSystem();
                if (string.IsNullOrWhiteSpace(configuredSystem))
                {
                    return;
                }

                sbLogger.ChangeSection(configuredSystem);

                // When the testing switch is set and the environment enum is at or below NAFed, a
                // warning is thrown deliberately so that it is logged through the catch below.
                if (bundleParams.Args.Testing_ThrowSiiWarning && AgentServiceConfiguration.TfcEnvironment <= TfcEnvironmentType.NAFed)
                {
                    throw new Exception($"LC Service Bundle content is missing. Please check that your LC is upgraded to the newest Instrument Control Software.");
                }

                if (!File.Exists(_SSRPathCheck))
                {
                    throw new Exception($"SystemStatusReport.exe not found at '{_SSRPathCheck}'");
                }

                _directoryManager.CreateDirectory(GetSbDumpPath());

                sbLogger.Progress("Requesting " + configuredSystem + " System Status Report", true, true);
                // Set before the status task starts; otherwise its first check would end the loop
                // at once.
                _isRunning = true;

                // While generating "Chrome" dump data, TFC should not show status every 0.5min, So We can show one more status message for every 20 seconds.
                KeepReportingServiceBundleExecutionStatus();

                // for some reason invoking the raw ssr executable doesn't write output or see response. Running it under 'cmd /c' works so lets use that approach.
                var args = $"/c {_SSRExecutablePath} /Path={GetSbDumpPath()}";
                var processWaitTime = 1800;

                var processResults = new LaunchProcess("cmd", args, processWaitTime).Start();
                // Cleared as soon as the process returns so the status task stops. The finally
                // block clears it again when an exception skips this line.
                _isRunning = false;
                // A null result also counts as failure, because a null exit code compared with 0
                // is not equal. The exception message then shows an empty code and empty output.
                if (processResults?.ExitCode != 0)
                {
                    throw new Exception($"LC system status report exited with code '{processResults?.ExitCode}' and output: {processResults?.Output}");
                }
                sbLogger.Progress(processResults?.Output, false, false);
                sbLogger.Progress(configuredSystem + " System Status Report completed", true, true);

                // Only the first subfolder of the dump path is searched. All its zip files extract
                // into the same folder, and that subfolder is then deleted recursively.
                var directories = _directoryManager.GetDirectories(GetSbDumpPath());
                if (directories.Length > 0)
                {
                    var di = _directoryManager.GetDirectoryInfo(directories[0]);
                    var zipfiles = di.GetFiles("*.zip");

                    _progressNotifier.RaiseNotify("ServiceBundle", configuredSystem + " - Extracting " + configuredSystem + " Files to Service Bundle Folder");
                    for (int i = 0; i < zipfiles.Length; i++)
                    {
                        var outpath = _pathManager.Combine(ServiceBundlePaths.ToZip, configuredSystem);
                        if (!_directoryManager.Exists(outpath))
                        {
                            _directoryManager.CreateDirectory(outpath);
                        }

                        _zipFileManager.ExtractToDirectory(zipfiles[i].FullName, outpath);
                    }
                    _directoryManager.Delete(di.FullName, true);
                }
            }
            catch (Exception ex)
            {
                sbLogger.Error(ex, "LC-Warning");
            }
            finally
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Fire-and-forget loop of at most 900 rounds, 20 seconds apart, which caps status messages
        /// at about five hours. Because it sleeps before checking the flag again, it can stop up to
        /// 20 seconds after the flag clears. The round number is appended to each message, for
        /// example "Generating SSR - 3".
        /// </summary>
        private void KeepReportingServiceBundleExecutionStatus()
        {
            Task.Factory.StartNew(() =>
            {
                for (int i = 0; i < 900; i++)
                {
                    if (!_isRunning)
                    {
                        break;
                    }
                    else
                    {
                        _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.AgentPreparingServiceBundle, ShareWithServiceType.Disabled, string.Format("Generating {0} - {1}", GetConfiguredSystem(), i));
                        Thread.Sleep(20 * 1000);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only when the CurrentConfig key under the 32-bit registry view exists and
        /// has a subkey whose name equals the entry name exactly, using a case-sensitive
        /// comparison. A missing key gives false.
        /// </summary>
        private bool IsSiiXcaliburConfiguredInRegistry()
        {
            var siiXcaliburRegistryEntryName = "SiiXcalibur";
            var registryPath = @"SOFTWARE\Wow6432Node\Daltelix\XCalibur\CurrentConfig";
            using (var regKey = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (regKey != null)
                {
                    var subKeyNames = regKey.GetSubKeyNames();
                    foreach (var registryName in subKeyNames)
                    {
                        if (registryName == siiXcaliburRegistryEntryName)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion Chromeleon Methods
    }
}
