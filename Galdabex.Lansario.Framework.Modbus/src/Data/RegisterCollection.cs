using System;

namespace Galdabex.Lansario.Framework.Modbus.Data
{
    /// <summary>
    /// Registres 16 bits lus ou écrits, gardés dans l'ordre réseau (poids fort en premier)
    /// </summary>
    public class RegisterCollection
    {
        /// <summary>
        /// Octets des registres, poids fort en premier
        /// </summary>
        private readonly byte[] m_NetworkBytes;

        /// <summary>
        /// Constructeur à partir des octets réseau
        /// </summary>
        public RegisterCollection(byte[] networkBytes)
        {
            m_NetworkBytes = networkBytes == null ? new byte[0] : (byte[])networkBytes.Clone();
        }

        /// <summary>
        /// Constructeur à partir des valeurs des registres
        /// </summary>
        public RegisterCollection(ushort[] registers, int index, int count)
        {
            m_NetworkBytes = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                m_NetworkBytes[2 * i] = (byte)(registers[index + i] >> 8);
                m_NetworkBytes[2 * i + 1] = (byte)registers[index + i];
            }
        }

        /// <summary>
        /// Nombre de registres (un octet de bourrage impair n'en fait pas un)
        /// </summary>
        public int Count
        {
            get { return m_NetworkBytes.Length / 2; }
        }

        /// <summary>
        /// Valeur du registre <paramref name="index"/>
        /// </summary>
        public ushort this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                return (ushort)((m_NetworkBytes[2 * index] << 8) | m_NetworkBytes[2 * index + 1]);
            }
        }

        /// <summary>
        /// Octets des registres, poids fort en premier
        /// </summary>
        public byte[] NetworkBytes
        {
            get { return (byte[])m_NetworkBytes.Clone(); }
        }
    }
}
