namespace ECConnectorCore
{
    public enum ConnectorOperationResultID
    {
        GeneralError
    }

    /// <summary>
    /// The result of a connector operation: what happened and a message for the user.
    /// </summary>
    public class ConnectorOperationResult
    {
        public ConnectorOperationResult( ConnectorOperationResultID id, string message )
        {
            ID = id;
            Message = message;
        }

        public ConnectorOperationResultID ID { get; }

        public string Message { get; }
    }
}
