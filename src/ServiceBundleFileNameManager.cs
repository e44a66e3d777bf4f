using System;
using System.IO;
using System.Linq;
using Brimerel.Agent.Service.Contracts.ServiceBundle;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Names bundle zips as tag_serial_requester_ticket_time.zip, leaving out the parts that are
    /// not given; the time is in milliseconds and moves on by one when a name would repeat.
    /// </summary>
    public class ServiceBundleFileNameManager : IServiceBundleFileNameManager
    {
        private static readonly char[] _invalidChars = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', ' ' }).ToArray();
        private readonly object _lock = new object();
        private DateTime _lastTime;

        public string ServiceBundleOrShareFileWithServiceName(string serialNumber, string requestedBy, string tag = ServiceBundleConstants.ServiceBundleTag, string ticketNumber = null)
        {
            DateTime time;
            lock (_lock)
            {
                time = DateTime.Now;
                time = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerMillisecond));
                if (time <= _lastTime)
                {
                    time = _lastTime.AddMilliseconds(1);
                }
                _lastTime = time;
            }

            var parts = new[] { tag, serialNumber, requestedBy, ticketNumber, time.ToString("yyyyMMdd_HHmmss_fff") }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(ToFileNamePart);
            return string.Join("_", parts) + ".zip";
        }

        /// <summary>
        /// A user name such as DOMAIN\user must not add a folder to the path.
        /// </summary>
        private static string ToFileNamePart(string part)
        {
            return new string(part.Trim().Select(c => _invalidChars.Contains(c) ? '-' : c).ToArray());
        }
    }
}
