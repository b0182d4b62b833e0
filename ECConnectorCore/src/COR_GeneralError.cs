/*
 * Wraps a connector operation result id and optional message, passing both unchanged to the base
 * result.
 */
using System.Collections.Concurrent;

namespace ECConnectorCore
{
    public class COR_GeneralError : ConnectorOperationResult
    {
        public COR_GeneralError( ConnectorOperationResultID id, string message = "" )
            : base( id, message )
        {
        }
    }
}
