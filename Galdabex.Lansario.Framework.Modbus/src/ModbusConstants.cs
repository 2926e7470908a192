namespace Galdabex.Lansario.Framework.Modbus
{
    /// <summary>
    /// Constantes Modbus TCP
    /// </summary>
    public static class ModbusConstants
    {
        /// <summary>
        /// Read holding registers
        /// </summary>
        public const byte FN_RHOLDING_REGISTERS = 3;

        /// <summary>
        /// Read input registers
        /// </summary>
        public const byte FN_RINPUT_REGISTERS = 4;

        /// <summary>
        /// Write multiple registers
        /// </summary>
        public const byte FN_WMULTIPLE_REGISTERS = 16;

        /// <summary>
        /// Bit set on the function code of an exception response
        /// </summary>
        public const byte EXCEPTION_OFFSET = 0x80;

        /// <summary>
        /// Exception codes
        /// </summary>
        public const byte ERR_ILLEGAL_FUNCTION = 1;
        public const byte ERR_ILLEGAL_DATA_ADDRESS = 2;
        public const byte ERR_ILLEGAL_DATA_VALUE = 3;

        /// <summary>
        /// MBAP header size: transaction id (2), protocol id (2), length (2), the unit id follows
        /// </summary>
        public const int MBAP_HEADER_SIZE = 6;
    }
}
