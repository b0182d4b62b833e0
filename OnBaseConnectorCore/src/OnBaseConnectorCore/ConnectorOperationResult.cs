using System;

namespace OnBaseConnectorCore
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
        public ConnectorOperationResult(ConnectorOperationResultID id, String message)
        {
            ID = id;
            Message = message;
        }

        public ConnectorOperationResultID ID { get; }

        public String Message { get; }
    }
}
