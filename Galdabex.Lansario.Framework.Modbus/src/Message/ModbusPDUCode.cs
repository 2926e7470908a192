namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Codes fonction utilisés dans les trames construites à la main
    /// </summary>
    public static class ModbusPDUCode
    {
        /// <summary>
        /// Read input registers (FC04)
        /// </summary>
        public const byte READ_INPUT_REGISTER = ModbusConstants.FN_RINPUT_REGISTERS;

        /// <summary>
        /// Write multiple registers (FC16)
        /// </summary>
        public const byte PRESET_MULTIPLE_REGISTERS = ModbusConstants.FN_WMULTIPLE_REGISTERS;
    }
}
