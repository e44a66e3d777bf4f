/*
 * Builds a zip of user-chosen files and queues it for cloud upload. QueueShareFilesForUpload runs
 * on a background task, guarded by a static lock and the global IAConstants flag. It copies each
 * listed file that exists into a fresh staging folder and records a BeingCreated history entry. It
 * then calls CreateZipAndQueueForUpload, which zips that folder, marks the entry Created and, if a
 * token is present, queues the zip with the serial number and username. On failure the entry is
 * closed with the error, a logbook entry is added and the zip is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.FileUpload;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.ShareFilesWithService;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.ServiceBundle
{
  public class ShareFilesWithServiceManager : IShareFilesWithServiceManager
  {
    private readonly IServiceBundleLogbookManager _serviceBundleLogbookManager;
    private readonly IKnownConfiguredManager _knownConfiguredManager;
    private readonly IDirectoryManager _directoryManager;
    private readonly IServiceBundleFileNameManager _serviceBundleFileNameManager;
    private readonly IServiceBundleHistoryManager _serviceBundleHistoryManager;
    private const string EventSourceShareFilesWithService = "Share with service";
    private readonly IProgressNotifier _progressNotifier;
    private readonly ICloudUploaderInstanceFactory _cloudUploaderInstanceFactory;
    private readonly IFileManager _fileManager;
    private readonly IPathManager _pathManager;
    private readonly IZipFileManager _zipFileManager;
    /// <summary>
    /// Static, so it serializes requests across all instances, matching the flag it guards, which
    /// is also global.
    /// </summary>
    private static readonly object _shareLock = new object();

    public ShareFilesWithServiceManager(
        IServiceBundleLogbookManager serviceBundleLogbookManager,
        IKnownConfiguredManager knownConfiguredManager,
        IDirectoryManager directoryManager,
        IServiceBundleFileNameManager serviceBundleFileNameManager,
        IProgressNotifier progressNotifier,
        IServiceBundleHistoryManager serviceBundleHistoryManager,
        IFileManager fileManager,
        ICloudUploaderInstanceFactory cloudUploaderInstanceFactory,
        IPathManager pathManager,
        IZipFileManager zipFileManager)
    {
      _serviceBundleLogbookManager = serviceBundleLogbookManager;
      _knownConfiguredManager = knownConfiguredManager;
      _directoryManager = directoryManager;
      _serviceBundleFileNameManager = serviceBundleFileNameManager;
      _serviceBundleHistoryManager = serviceBundleHistoryManager;
      _progressNotifier = progressNotifier;
      _cloudUploaderInstanceFactory = cloudUploaderInstanceFactory;
      _fileManager = fileManager;
      _pathManager = pathManager;
      _zipFileManager = zipFileManager;
    }

    /// <summary>
    /// sourceFiles is a '|'-separated list of paths. The call returns at once while the work runs
    /// on a task, so errors reach the user through the notifier and are never thrown to the caller.
    /// </summary>
    public void QueueShareFilesForUpload(string sourceFiles, string ticketNumber)
    {
      Task.Factory.StartNew(() =>
      {
        var registeredByUsername = ICAgentSettingsInstance.Token?.RegisteredByUserName;

        // The check and the set below run under one lock, so of two calls arriving together only
        // one passes; the flag stops any request that arrives while one is running.
        lock (_shareLock)
        {
          if (IAConstants.IsShareFileWithServiceGenerationInProgress)
          {
            _progressNotifier.RaiseNotifyWarning(EventSourceShareFilesWithService, "Share Files with service zipfile generation is already in progress, cancelling request");
            return;
          }

          // Set inside the lock and cleared in the finally block, so it is reset whether the run
          // succeeds, fails or throws.
          IAConstants.IsShareFileWithServiceGenerationInProgress = true;
        }

        try
        {
          if (!_directoryManager.Exists(ServiceBundlePaths.ShareFilesWithService))
          {
            _directoryManager.CreateDirectory(ServiceBundlePaths.ShareFilesWithService);
          }

          // The staging folder is emptied and recreated so the zip holds only this request's
          // files, not leftovers from an earlier run.
          if (_directoryManager.Exists(ServiceBundlePaths.ShareFilesWithServiceToZip))
          {
            _directoryManager.Delete(ServiceBundlePaths.ShareFilesWithServiceToZip, recursive: true);
          }

          _directoryManager.CreateDirectory(ServiceBundlePaths.ShareFilesWithServiceToZip);
          // For example "C:\a.txt|D:\b.log" gives two entries, while an empty string gives one
          // empty entry, which still counts as one file in the message below.
          var sourceFileList = sourceFiles.Split('|').ToList();
          // Count 1 reads "1 file" and count 3 reads "3 files".
          var sourceItemCountSuffix = sourceFileList.Count > 1 ? "s" : "";
          var displayTimestamp = DateTime.Now;
          var displayTimeStampInstanceTimeZone = $"{displayTimestamp.ToString("MM/dd/yyyy")}; {displayTimestamp.ToShortTimeString()} {GetTimeZoneAbbrevation()}";
          var massSpec = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();
          // The name is built from the serial number, the active username, the "SF" marker and the
          // ticket number. The same zipFileName and fileFullName go to every later history update
          // and to the upload.
          var zipFileName = _serviceBundleFileNameManager.ServiceBundleOrShareFileWithServiceName(massSpec.EffectiveMSSerialNumber, ICAgentSettingsInstance.ActiveTfcUsername, "SF", ticketNumber);
          var fileFullName = _pathManager.Combine(ServiceBundlePaths.ShareFilesWithService, zipFileName);

          // Recorded before any copying, so the history shows the entry while the files are
          // staged.
          _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(null, zipFileName, fileFullName, ServiceBundleState.BeingCreated, ShareWithServiceType.ShareFilesWithService, ICAgentSettingsInstance.ActiveTfcUsername,
              ICAgentSettingsInstance.ActiveTfcPrincipalId, null, 0.0, massSpec.EffectiveMSSerialNumber, false, null);

          _progressNotifier.RaiseNotify(EventSourceShareFilesWithService, $"Creating zip file to share with service containing {sourceFileList.Count} file{sourceItemCountSuffix}");

          foreach (var file in sourceFileList)
          {
            if (_fileManager.Exists(file))
            {
              // Keeps only the file name; a later source with a name already staged, from another
              // folder, is staged as "name (2).ext", "name (3).ext" and so on.
              var fileName = _pathManager.GetFileName(file);
              var destFileName = _pathManager.Combine(ServiceBundlePaths.ShareFilesWithServiceToZip, fileName);
              for (var copyNumber = 2; _fileManager.Exists(destFileName); copyNumber++)
              {
                destFileName = _pathManager.Combine(ServiceBundlePaths.ShareFilesWithServiceToZip, $"{Path.GetFileNameWithoutExtension(fileName)} ({copyNumber}){Path.GetExtension(fileName)}");
              }
              // The loop above already picked a name not present, so each copy lands under its own
              // name.
              _fileManager.Copy(file, destFileName, true);
            }
            else
            {
              // A missing file is reported and skipped. The zip is still built from whatever was
              // staged, even if nothing was.
              _progressNotifier.RaiseNotify("ShareFiles", $"Unable to find file '{file}' for adding to ShareFileWithService", ProgressNotifyColor.Warning);
            }
          }

          // Runs on the same task, so the flag stays set until the zip is queued or its failure is
          // handled.
          CreateZipAndQueueForUpload(zipFileName, fileFullName);
        }
        catch (Exception e)
        {
          _progressNotifier.RaiseNotifyError(EventSourceShareFilesWithService, e, methodName: "QueueShareFilesForUpload");
        }
        finally
        {
          IAConstants.IsShareFileWithServiceGenerationInProgress = false;
        }
      });
    }

    /// <summary>
    /// Zips whatever is in the staging folder, so the folder must be filled first. It takes neither
    /// the lock nor the flag itself.
    /// </summary>
    public void CreateZipAndQueueForUpload(string zipFileName, string fileFullName)
    {
      try
      {
        var massSpec = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();

        // An empty serial number is only logged, and the zip and upload go ahead with it.
        if (string.IsNullOrWhiteSpace(massSpec.EffectiveMSSerialNumber))
        {
          _progressNotifier.RaiseNotifyLogOnly(EventSourceShareFilesWithService, "MS Serial Number is empty");
        }

        _zipFileManager.CreateFromDirectory(ServiceBundlePaths.ShareFilesWithServiceToZip, fileFullName);

        _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(null, zipFileName, fileFullName, ServiceBundleState.Created, ShareWithServiceType.ShareFilesWithService, ICAgentSettingsInstance.ActiveTfcUsername,
            ICAgentSettingsInstance.ActiveTfcPrincipalId, null, 0.0, massSpec.EffectiveMSSerialNumber, false, null);

        // Without a token the zip stays on disk with a Created history entry and is not queued.
        if (!ICAgentSettingsInstance.HasToken())
        {
          _progressNotifier.RaiseNotify("Agent", "Need to register before files can be uploaded to Brimerel Cloud", ProgressNotifyColor.Error);
          return;
        }

        // These parameters travel with the upload so the receiving side gets the instrument serial
        // number and the requesting user.
        var parmList = new Dictionary<string, object>();
        parmList.Add("SerialNumber", massSpec.EffectiveMSSerialNumber);
        parmList.Add("RequestedByUsername", ICAgentSettingsInstance.ActiveTfcUsername);

        // Path.Combine here joins the same folder and file name as fileFullName, so the queued
        // path is the zip just created.
        _cloudUploaderInstanceFactory.AddToUploadQueue(Path.Combine(ServiceBundlePaths.ShareFilesWithService, zipFileName), null, parmList, UploadTarget.Sii);
        _progressNotifier.RaiseNotify(EventSourceShareFilesWithService, "queued file to share with service");
      }
      catch (Exception e)
      {
        _progressNotifier.RaiseNotifyError(EventSourceShareFilesWithService, e, methodName: "CreateZipAndQueueForUpload");
        // The entry is closed with the error, as a failed bundle generation is, so the history
        // does not keep showing the zip that is deleted below.
        _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(null, zipFileName, fileFullName, ServiceBundleState.Completed, ShareWithServiceType.ShareFilesWithService, ICAgentSettingsInstance.ActiveTfcUsername,
            ICAgentSettingsInstance.ActiveTfcPrincipalId, null, 0.0, null, false, e.Message);
        // Records the failure message in the logbook as well as the history.
        _serviceBundleLogbookManager.AddLogBookEntryForSBUpload(ShareWithServiceType.ShareFilesWithService, e.Message);
        //If above step fails, go back to Ready state
        IAConstants.IsShareFileWithServiceGenerationInProgress = false;
        // Removes the partial or finished zip so a failed share leaves no file behind.
        DeleteLocalShareFiles(fileFullName);
      }
    }

    /// <summary>
    /// Lists the *.zip files in the share folder and deletes the one whose full path equals
    /// fileFullName by exact string comparison. If none match, nothing is deleted. Errors are only
    /// reported at Info level and swallowed, so a cleanup failure cannot mask the error that led
    /// here.
    /// </summary>
    private void DeleteLocalShareFiles(string fileFullName)
    {
      try
      {
        var zips = _directoryManager.GetDirectoryInfo(ServiceBundlePaths.ShareFilesWithService).GetFiles("*.zip");
        var fileToDelete = zips.FirstOrDefault(i => i.FullName == fileFullName);

        fileToDelete?.Delete();
      }
      catch (Exception e)
      {
        _progressNotifier.RaiseNotify(EventSourceShareFilesWithService, $"Unable to cleanup old share files with service zip files. Error: {e.Message}", ProgressNotifyColor.Info);
      }
    }

    /// <summary>
    /// Joins the first letter of each word of the local standard time zone name, so "Pacific
    /// Standard Time" gives "PST". RemoveEmptyEntries drops the empty pieces that repeated spaces
    /// would create, so word[0] never indexes an empty string. An empty name gives an empty result.
    /// </summary>
    public string GetTimeZoneAbbrevation()
    {
      char[] charArray = { ' ' };
      var words = TimeZone.CurrentTimeZone.StandardName.Split(charArray, StringSplitOptions.RemoveEmptyEntries);
      var abbrevation = string.Empty;

      foreach (var word in words)
        abbrevation += word[0];

      return abbrevation;
    }
  }
}
