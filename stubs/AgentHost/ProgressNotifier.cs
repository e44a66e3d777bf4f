// Stand-in for the agent host's progress notifier: prints each notification and keeps it, and
// raises the upload progress that the cloud uploader stand-in reports.
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Host
{
    public class ProgressNotifier : IProgressNotifier
    {
        private readonly object _lock = new object();

        public event Action<UploadProgressItem> NotifyUploadProgressEvent;

        /// <summary>
        /// Every notification as printed, in order.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        public void RaiseNotify(string source, string message, ProgressNotifyColor color = ProgressNotifyColor.Info, Exception exception = null)
        {
            Print(color.ToString(), source, message + (exception == null ? "" : " " + exception.Message));
        }

        public void RaiseNotifyWarning(string source, string message)
        {
            Print("Warning", source, message);
        }

        public void RaiseNotifyLogOnly(string source, string message)
        {
            Print("Log", source, message);
        }

        public void RaiseNotifyError(string source, Exception exception, string message = null, string methodName = null)
        {
            Print("Error", source, $"{methodName}: {message} {exception?.Message}");
        }

        public void RaiseUploadProgress(UploadProgressItem progressItem)
        {
            Print("Upload", progressItem.UploadTarget.ToString(), $"{progressItem.ProgressType} {progressItem.FileProgress?.PercentDone}% {progressItem.FileProgress?.SourceFileFullPath} {progressItem.FileProgress?.Error}");
            NotifyUploadProgressEvent?.Invoke(progressItem);
        }

        private void Print(string kind, string source, string message)
        {
            var line = $"[{kind}] {source}: {message}";
            lock (_lock)
            {
                Messages.Add(line);
                Console.WriteLine(line);
            }
        }
    }
}
