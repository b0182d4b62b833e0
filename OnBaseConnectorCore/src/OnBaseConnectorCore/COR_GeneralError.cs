using System;

namespace OnBaseConnectorCore
{
    /// <summary>
    /// This class is used when no specific ConnectorOperationResult was fit for the event which happened
    /// </summary>
    public class COR_GeneralError : ConnectorOperationResult
    {
        #region Public Constructors

        /// <summary>
        /// Initialize a new instance of the <see cref="COR_GeneralError"/> class.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="message">Optional: Message you want to forward to the user with more info about the event which happened</param>
        public COR_GeneralError(ConnectorOperationResultID id, String message = "") : base(id, message)
        {
            // does nothing atm.
        }
        #endregion
    }
}
