namespace Galdabex.Lansario.Framework.Modbus.Data
{
    /// <summary>
    /// Registres d'un esclave Modbus : registres de maintien (FC03 / FC16) et registres d'entrée (FC04)
    /// </summary>
    public class DataStore
    {
        /// <summary>
        /// Taille de chaque table (adresses 0 à 65535)
        /// </summary>
        public const int SIZE = 65536;

        private readonly ushort[] m_HoldingRegisters = new ushort[SIZE];
        private readonly ushort[] m_InputRegisters = new ushort[SIZE];

        /// <summary>
        /// Registres de maintien, lus par FC03 et écrits par FC16
        /// </summary>
        public ushort[] HoldingRegisters
        {
            get { return m_HoldingRegisters; }
        }

        /// <summary>
        /// Registres d'entrée, lus par FC04
        /// </summary>
        public ushort[] InputRegisters
        {
            get { return m_InputRegisters; }
        }

        /// <summary>
        /// Verrou des deux tables
        /// </summary>
        public object SyncRoot
        {
            get { return m_HoldingRegisters; }
        }
    }
}
