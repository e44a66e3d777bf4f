using System;
using System.Collections.Generic;
using System.Globalization;
using Brimerel.Agent.Service.Contracts.FileUpload;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>
    /// Arguments of a service bundle request; the Testing_ switches raise errors and warnings on
    /// purpose in test environments.
    /// </summary>
    public class ServiceBundleArgs
    {
        public string RequestTargetDay { get; set; }
        public bool Testing_ThrowException { get; set; }
        public bool Testing_ThrowQEWarning { get; set; }
        public bool Testing_ThrowSiiWarning { get; set; }
        public bool Testing_ThrowTngWarning { get; set; }
    }

    public class BundleParameters
    {
        public ServiceBundleArgs Args { get; set; }
        public string SysadexDeviceId { get; set; }
        public string SysadexDeviceName { get; set; }
        public string RequestedByUsername { get; set; }
        public string RequestedByPrincipalId { get; set; }
        public int RequestNumberOfDays { get; set; }
        public string MSSerialNumber { get; set; }

        /// <summary>
        /// The requested target day, or today when none is given.
        /// </summary>
        public DateTime EndDate
        {
            get
            {
                // DateTime.Parse with the invariant culture throws FormatException on text it
                // cannot read; a value carrying a time of day is cut to midnight of that day. It
                // is parsed anew on each read.
                return string.IsNullOrWhiteSpace(Args?.RequestTargetDay) ? DateTime.Today : DateTime.Parse(Args.RequestTargetDay, CultureInfo.InvariantCulture).Date;
            }
        }

        public DateTime StartDate
        {
            get
            {
                // EndDate minus RequestNumberOfDays: with 3 days, a target day of the 10th gives
                // the 7th, and CopyDirectoryFiles takes both ends, four days in all. With 0 both
                // dates are the same day.
                return EndDate.AddDays(-RequestNumberOfDays);
            }
        }
    }

    /// <summary>
    /// What the user entered in the Request Support screen.
    /// </summary>
    public class RequestSupportParams
    {
        public string ContactEmail { get; set; }
        public string ContactName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ContactPhone { get; set; }
        public string Description { get; set; }
        public string SymptomCategory { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string InstrumentSerialNumber { get; set; }
        public string ProductModel { get; set; }
    }

    /// <summary>
    /// The service ticket written into a request-support bundle.
    /// </summary>
    public class RequestSupportData : RequestSupportParams
    {
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Bundle details queued with an upload and handed back with each of its progress events.
    /// </summary>
    public class UploadData
    {
        public List<string> GenerationWarnings { get; set; }
        public double? GenerationTimeMinutes { get; set; }
        public string ServiceBundleRequestedByUserName { get; set; }
        public string ServiceBundleRequestedByPrincipalId { get; set; }
        public string ServiceBundleName { get; set; }
        /// <summary>
        /// A string here, while the history entry holds the ShareWithServiceType enum.
        /// </summary>
        public string ShareWithServiceType { get; set; }
        public string SignatureBroadcastQueueId { get; set; }
    }

    public enum UploadProgressType
    {
        Started,
        Progress,
        Completed
    }

    public class FileUploadProgressData
    {
        public string SourceFileFullPath { get; set; }
        /// <summary>
        /// Null leaves the percent stored in the history entry as it was.
        /// </summary>
        public int? PercentDone { get; set; }
        public string Error { get; set; }
    }

    public class UploadProgressItem
    {
        public UploadTarget UploadTarget { get; set; }
        public UploadData UploadData { get; set; }
        public UploadProgressType ProgressType { get; set; }
        public FileUploadProgressData FileProgress { get; set; }
    }

    public class InstalledProgram
    {
        public string SoftwareName { get; set; }
        public string Version { get; set; }
        public string InstalledDate { get; set; }
    }

    public class BrimerelInstalledPrograms
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<InstalledProgram> InstalledBrimerelPrograms { get; set; } = new List<InstalledProgram>();
    }

    public class GwResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrorDetail { get; set; }
    }

    /// <summary>
    /// One entry of the service bundle history file, keyed by the bundle's zip path.
    /// </summary>
    public class ServiceBundleHistory
    {
        public string RequestId { get; set; }
        public string FileName { get; set; }
        public string SourceFilePath { get; set; }
        public ServiceBundleState State { get; set; }
        public ShareWithServiceType ShareWithServiceType { get; set; }
        public string RequestedBy { get; set; }
        public string RequestedByPrincipalId { get; set; }
        public string RequestTargetDay { get; set; }
        public double? GenerationTimeMinutes { get; set; }
        public string MsSerialNumber { get; set; }
        public bool IsDownloaded { get; set; }
        /// <summary>
        /// Overwritten on every history update, so it holds only the error of the latest call.
        /// </summary>
        public string ErrorInUpload { get; set; }
        public List<string> GenerationWarnings { get; set; }
        public int? UploadPercent { get; set; }
    }
}
