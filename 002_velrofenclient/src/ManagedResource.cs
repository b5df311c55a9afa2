/*
 * A managed resource as returned by resource search and by lookup through a scan host's id;
 * PlatformId refers to a platform identifier.
 */
using System;

namespace velrofen.client
{
    public class ManagedResource
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DnsHostName { get; set; }
        public Guid PlatformId { get; set; }
        public string OS { get; set; }
        public string Version { get; set; }
        public string IPAddress { get; set; }
    }
}
