/*
 * Helpers the tests use to build host settings with defaults, start and run the example program,
 * and read back its results from the history, bundle zips and the cloud folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autofac;
using Brimerel.Agent.Host;
using Brimerel.Agent.Host.Example;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Instrument;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.ServiceBundle;

namespace Brimerel.Agent.ServiceBundle.Tests
{
    /// <summary>
    /// Starts the module as the example's start does. Every test shares one agent root, because
    /// ServiceBundlePaths fixes its fields at first use; each gets a cloud folder of its own.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// A new GUID names the root once per test process; all tests use it for the agent root,
        /// the TNG folder and their cloud folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "sb-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string AgentRoot = Path.Combine(Root, "agent");

        public static HostSettings Settings(Action<HostSettings> change = null)
        {
            // The defaults give a token with device id "device-1", serial MS1, and one configured
            // instrument with driver version 3.4 and today's tune date.
            var settings = new HostSettings
            {
                AgentRootFolder = AgentRoot,
                CloudFolder = Path.Combine(Root, "cloud-" + Guid.NewGuid().ToString("N")),
                TngInstrumentFolder = Path.Combine(Root, "tng"),
                Token = new ICAgentToken { DeviceId = "device-1", InstrumentName = "Lab MS", RegisteredByUserName = "admin" },
                ActiveTfcUsername = "jane",
                ActiveTfcPrincipalId = "pid-1",
                MassSpec = new WellKnownConfiguredMassSpec { EffectiveMSSerialNumber = "MS1" },
                ConfiguredInstruments = new UpdateInstConfiguredRequest
                {
                    MSSerialNumber = "MS1",
                    Configured = new List<InstConfigured> { new InstConfigured { Description = "Orbitrap", DriverVersion = "3.4", LastTuneDate = DateTime.Today } }
                }
            };
            // The agent log is rewritten on every call, before the change runs, so each test
            // starts from the same log file.
            Directory.CreateDirectory(ICAgentLogs);
            File.WriteAllText(Path.Combine(ICAgentLogs, "agent.log"), "agent started");
            // The change runs last, so a test can override any default, including setting it to
            // null.
            change?.Invoke(settings);
            return settings;
        }

        public static string ICAgentLogs => Path.Combine(AgentRoot, "Logs");

        public static IContainer Run(HostSettings settings, string request, params string[] args)
        {
            // Start builds the container; Run then dispatches the request by name with its
            // arguments.
            var container = Program.Start(settings);
            Program.Run(container, settings, request, args);
            return container;
        }

        public static List<string> Messages(IContainer container)
        {
            return container.Resolve<ProgressNotifier>().Messages;
        }

        public static ServiceBundleHistory History(string zipPath)
        {
            // Returns null when the zip path has no entry, and throws if it has more than one.
            return ServiceBundleHistoryManager.ReadHistory().SingleOrDefault(i => i.SourceFilePath == zipPath);
        }

        public static Dictionary<string, string> ZipEntries(string zipPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Folder entries (empty, names ending in "/") are skipped, backslashes become "/"
                // so keys match the assertions, and each entry is read as text; a repeated name
                // would make ToDictionary throw.
                return zip.Entries.Where(e => e.Length > 0 || !e.FullName.EndsWith("/"))
                    .ToDictionary(e => e.FullName.Replace('\\', '/'), e => new StreamReader(e.Open()).ReadToEnd());
            }
        }

        public static string CloudFile(HostSettings settings, params string[] parts)
        {
            // Builds the path from the cloud folder and the parts given. It returns null when the
            // file is missing, which tests use to check that nothing was sent.
            var path = Path.Combine(new[] { settings.CloudFolder }.Concat(parts).ToArray());
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
