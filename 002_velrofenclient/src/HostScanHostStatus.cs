/*
 * Describes one scanned host's outcome inside a HostScanJobStatus. A HostId that has a value can
 * be passed to the client's resource lookup by host id, and Status and FailureReason decode
 * through the shared enums.
 */
using System;
namespace velrofen.client
{
    public class HostScanHostStatus
    {
        public Guid HostScanHostId { get; set; }
        public Guid? HostId { get; set; }
        public string Name { get; set; }
        public string DnsHostName { get; set; }
        public string Os { get; set; }
        public string IpAddress { get; set; }
        public string Version { get; set; }
        public ActionStatus Status { get; set; }
        public string StatusDescription { get; set; }
        public ActionFailureReason FailureReason { get; set; }
    }
}
