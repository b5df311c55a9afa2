/*
 * Carries activity-session data in both directions. ActivitySessionRequest is serialized as the
 * body that starts a session, with unset fields sent as JSON nulls. ActivitySession is what the
 * server returns, and its Id is later used to read, end or proxy the session.
 */
using Newtonsoft.Json;
using System;

namespace velrofen.client
{
    public class ActivitySession
    {
        public Guid Id { get; set; }
        public Guid? UserCredentialId { get; set; }
        public Guid? CredentialId { get; set; }
        public Guid? ResourceId { get; set; }
        public SessionStatus Status { get; set; }
        public string LoginAccountName { get; set; }
    }

    public class ActivitySessionRequest
    {
        public string ActivityName { get; set; }
        public string CredentialUserName { get; set; }
        public string CredentialDomain { get; set; }
        public string ManagedResourceName { get; set; }
        public string CredentialName { get; set; }
        public Guid? CredentialId { get; set; }
        public Guid? ManagedResourceId { get; set; }
        public Guid? AccessPolicyId { get; set; }
        public string Note { get; set; }
        public string Ticket { get; set; }

    }

}
