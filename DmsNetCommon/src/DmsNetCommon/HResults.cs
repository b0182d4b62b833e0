namespace DmsNetCommon
{
    /// <summary>
    /// HRESULTs the connectors return to the host.
    /// </summary>
    public static class HResults
    {
        public const int EBC_OPERATION_FAILED = unchecked((int)0x80040200);
    }
}
