/*
 * ProxySession is what the server returns when a web proxy session is created; its Id and
 * ActivitySessionId address recording chunks, finalizing and ending it. ProxySessionRequest is the
 * creation body, whose Type the client always fills with a fixed value.
 */
using System;

namespace velrofen.client
{
    public class ProxySession
    {
        public Guid Id { get; set; }
        public Guid ActivitySessionId { get; set; }
        public bool Record { get; set; }
        public string Type { get; set; }
        public bool Active { get; set; }
        public DateTime StartDateTimeUtc { get; set; }
        public DateTime EndDateTimeUtc { get; set; }
        public string Key { get; set; }
        public bool Locked { get; set; }
        public string LockedMessage { get; set; }
        public Guid NodeId { get; set; }
        public DateTime CreatedDateTimeUtc { get; set; }
        public DateTime ModifiedDateTimeUtc { get; set; }
    }
    public class ProxySessionRequest
    {
        public Guid ActivitySessionId { get; set; }
        public string Type { get; set; }
    }
}
