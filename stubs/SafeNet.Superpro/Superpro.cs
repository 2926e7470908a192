// Stand-in for the SafeNet SuperPro dongle and the Superpro wrapper over its native driver (sx32w.dll).
// No dongle is attached here: every search answers "unit not found" (3). Only a test's own call to
// AttachUnit/DetachUnit changes that answer; nothing else in the program calls them.
using System;

namespace Galdabex.Uranus.Framework.LicenseFactory.SafeNet
{
    /// <summary>
    /// Dongle access (stand-in, no native driver).
    /// </summary>
    public sealed class Superpro : IDisposable
    {
        public const uint SPRO_APIPACKET_SIZE = 1028;
        public const uint SP_SUCCESS = 0;
        public const uint SP_INVALID_ADDRESS = 2;
        public const uint SP_UNIT_NOT_FOUND = 3;

        private static ushort? m_DeveloperId;
        private static ushort[] m_Memory;

        private bool m_UnitFound;

        /// <summary>Test hook: a dongle of that developer id, holding these words, is now attached.</summary>
        public static void AttachUnit(ushort developerId, ushort[] memory)
        {
            m_DeveloperId = developerId;
            m_Memory = memory;
        }

        /// <summary>Test hook: no dongle attached (the default).</summary>
        public static void DetachUnit()
        {
            m_DeveloperId = null;
            m_Memory = null;
        }

        public uint RNBOsproFormatPacket(uint packetSize)
        {
            return SP_SUCCESS;
        }

        public uint RNBOsproInitialize()
        {
            return SP_SUCCESS;
        }

        public uint RNBOsproSetContactServer(string serverName)
        {
            return SP_SUCCESS;
        }

        public uint RNBOsproCheckTerminalService(int termserv)
        {
            return SP_SUCCESS;
        }

        public uint RNBOsproFindFirstUnit(ushort developerId)
        {
            m_UnitFound = m_DeveloperId == developerId;
            return m_UnitFound ? SP_SUCCESS : SP_UNIT_NOT_FOUND;
        }

        public uint RNBOsproRead(ushort address, ref ushort data)
        {
            if (!m_UnitFound || m_Memory == null)
            {
                return SP_UNIT_NOT_FOUND;
            }

            if (address >= m_Memory.Length)
            {
                return SP_INVALID_ADDRESS;
            }

            data = m_Memory[address];
            return SP_SUCCESS;
        }

        public void Dispose()
        {
            m_UnitFound = false;
        }
    }
}
