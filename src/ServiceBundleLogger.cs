/*
 * Collects the running log of one service bundle generation. Each progress message is timestamped
 * from a stopwatch started at construction and appended to the manifest under the current section
 * header. It can also be mirrored to the progress notifier and passed to the execution-status
 * callback. Errors add the exception to the manifest and a short text to Warnings, and
 * GenerationTimeMinutes stays 0 until StopStopwatch is called.
 */
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleLogger : IServiceBundleLogger
    {
        private readonly Action<string,ShareWithServiceType,string,List<string>> _sendExecutionStatus;
        private  readonly Stopwatch _stopwatch;
        private IProgressNotifier _progressNotifier;
        private string _section;

        public IServiceBundleManifest Manifest { get; }

        public List<string> Warnings { get; private set; } = new List<string>();
        public ServiceBundleLogger(Action<string,ShareWithServiceType,string,List<string>> sendExecutionStatus, IProgressNotifier progressNotifier)
        {
            Manifest = new ServiceBundleManifest();
            _sendExecutionStatus = sendExecutionStatus;
            _stopwatch = Stopwatch.StartNew();
            _progressNotifier = progressNotifier;
        }

        public void ChangeSection(string section)
        {
            _section = section;
            Manifest.AddHeader(section);
        }

        public void Progress(string message, bool raiseProgress = true,bool sendExecutionStatus=true)
        {
            
            if (sendExecutionStatus)
            {
                // BeginInvoke starts the callback asynchronously and nothing waits for it or ends
                // it. Only the message and the ServiceBundle type carry values; the last two nulls
                // are the async callback and state.
                _sendExecutionStatus?.BeginInvoke(message, ShareWithServiceType.ServiceBundle, null,null,null,null);
            }

            if (raiseProgress)
            {
                _progressNotifier.RaiseNotify("ServiceBundle", _section + " - " + message);
            }

            TimeSpan time = _stopwatch.Elapsed;
            // Hours appear only when non-zero: 1 h 2 min 3.045 s gives "01:02:03.045", while 2 min
            // 3.045 s gives "02:03.045".
            string elapsedTime = (time.Hours > 0 ? time.Hours.ToString("00") + ":" : "") + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00") + "." + time.Milliseconds.ToString("000");

            Manifest.AddLine(string.Format("{0,-5} {1}", elapsedTime, message));
        }

        public double GenerationTimeMinutes { get; private set;}
        public void  Error(Exception ex,string key)
        {
            Manifest.AddError(ex);
            var errMessage = ex.Message;
            if (!string.IsNullOrWhiteSpace(key))
            {
                // Text from "Error Details:" onward is cut, so "Upload failed Error
                // Details:timeout" becomes "Upload failed ".
                var errorDetailIndexof = errMessage.IndexOf("Error Details:");
                if (errorDetailIndexof != -1)
                {
                    errMessage = errMessage.Remove(errorDetailIndexof);
                }
                Warnings.Add($"{key} : {errMessage}");
            }
            else
            {
                Warnings.Add(ex.Message);
            }
            // With a blank key nothing is trimmed, and the notice reads ":" followed by the full
            // message.
            _progressNotifier.RaiseNotify("ServiceBundle", $"{key}:{errMessage}", ProgressNotifyColor.Orange);
        }

        public void StopStopwatch()
        {
            _stopwatch.Stop();
            GenerationTimeMinutes = _stopwatch.Elapsed.TotalMinutes;
        }
    }
}
