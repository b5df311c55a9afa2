/*
 * Holds the request and status shapes for scan jobs that add hosts. HostScanJobRequest is sent
 * inside a one-element list when a resource is added. The server answers with HostScanJobStatus,
 * whose Id fetches later status. The per-host list starts empty, so a response that omits it still
 * yields a usable collection.
 */
using System;
using System.Collections.Generic;

namespace velrofen.client
{
    public class HostScanJob
    {
        public Guid Id { get; set; }
        public int Status { get; set; }
    }

    public class HostScanJobRequest
    {
        public string DnsHostName { get; set; }
        public string IPAddress { get; set; }
        public string Os { get; set; }
        public Guid CredentialId { get; set; }
        public bool AcceptThumbprintOnFirstDiscovery { get; set; }
        public SshTrustActionType SshTrustActionType { get; set; }
        public CertificateType CertificateType { get; set; }
        public string TrustedThumbprint { get; set; }
        public int? SshPort { get; set; }
    }

    public class HostScanJobStatus
    {
        public Guid Id { get; set; }
        public ActionStatus Status { get; set; }
        public string StatusDescription { get; set; }
        public IList<HostScanHostStatus> HostScanHostStatus { get; set; } = new List<HostScanHostStatus>();

    }
}
