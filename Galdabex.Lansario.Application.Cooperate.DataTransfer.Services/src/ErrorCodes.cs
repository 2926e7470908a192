namespace Galdabex.Lansario.Application.Cooperate.DataTransfer.Services
{
    public enum ComIpDataTransferServiceErrorCode
    {
        NoError = 0,
        /// <summary>
        /// Values follow NoError = 0 in declaration order. Inserting a member shifts every value
        /// after it.
        /// </summary>
        ServiceNotInitialized,
        UninitializeError,
        UnrecoverableError,
        ReceivingMappingError,
    }

    public static class ComIpDataTransferErrorHandler
    {
        public enum ErrorCode
        {
            NO_ERROR = 0,
            /// <summary>
            /// Members are numbered in order from NO_ERROR = 0. Insert new codes only at the end,
            /// so stored or logged numbers keep their meaning.
            /// </summary>
            COMMPROTOCOL_INITIALIZATION_FAILURE,
            COMIP_MANAGER_INITIALIZATION_FAILURE,
            ENCODING_MESSAGE_FAILURE,
            SEND_MESSAGE_FAILURE,
            ADD_DATA_FAILURE,
            CONVERT_DATA_FAILURE,
            RECEIVING_MAPPING_FAILURE,
        }
    }

    /// <summary>
    /// Code retour des traitements de trames
    /// </summary>
    public static class ErrorCode
    {
        public const int OK = 0;
    }

    /// <summary>
    /// Système source des traces du frontal ComIp
    /// </summary>
    public static class SourceSystem
    {
        public const int COMIPFRONTAL = 0;
    }
}
