/*
 * Numeric codes shared with the server for session state, credential kind, job action state and
 * failure cause. Every value is explicit, so numbers in JSON responses map by value, and
 * reordering members would not change decoding. CredentialType is the exception when searching: it
 * is sent in the query by member name.
 */
namespace velrofen.client
{
    public enum SessionStatus
    {
        ApprovalRequired = -1,
        Pending = 0,
        Active = 1,
        Cancelling = 2,
        Complete = 3,
        Failed = 4,
        Cancelled = 5,
        ApprovalDenied = 6,
        ApprovalFailed = 7,
    }
    public enum CredentialType
    {
        Any = -1,
        Configuration = 0,
        User = 1,
        Service = 2,
        ActivityToken = 3,
        Application = 4,
        VaultUser = 5,
        SshKeyCert = 6,
    }
    public enum ActionStatus
    {
        Scheduled = -3,
        Unknown = -2,
        Pending = -1,
        Queued = 0,
        Running = 1,
        Complete = 2,
        Failed = 3,
        Cancelled = 4,
        CompletedWithErrors = 5,
        CompletedNotRun = 6,
    }

    public enum ActionFailureReason
    {
        NoError = 0,
        UnknownError = 1,
        SystemError = 2,
        ActionServiceUnavailable = 3,
        ActionTimeout = 4,
        AccessDenied = 5,
        UserAlreadyMemberofGroup = 6,
        UserNotMemberofGroup = 7,
        InvalidGroupName = 8,
        InvalidUserName = 9,
        InvalidHostName = 10,
        FailedToConnect = 11,
    }

    public enum SshTrustActionType
    {
        None = 0,
    }

    public enum CertificateType
    {
        None = 0,
    }
}
