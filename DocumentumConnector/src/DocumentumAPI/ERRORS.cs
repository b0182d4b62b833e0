namespace DocumentumAPI
{
    /// <summary>
    /// DFC error return codes in addition to the returned values in IDfSysObject:errorCode.
    /// See IDfSession and IDfClient for additional error codes.
    /// </summary>
    public abstract class ERRORS
    {
        /// <summary>
        /// The operation was cancelled by the user.
        /// Value: -2147221492
        /// </summary>
        public const int E_CANCELLED = -2147221492;
    }
}
