/*
 * Declares P/Invoke entry points into the native sx32w.dll for working with SuperPro keys, for use
 * only inside this assembly. Every function except RNBOsproCleanup and RNBOsproEnumServer takes a
 * caller-allocated byte[] packet first, which native code reads and writes in place. Results come
 * back as a ushort return plus ref or out parameters. Strings are ANSI, and since SetLastError is
 * false, Marshal.GetLastWin32Error says nothing about these calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Galdabex.Uranus.Framework.LicenseFactory.SafeNet
{
    /// <summary>
    /// Sealed with a private constructor, so it only holds static extern methods.
    /// </summary>
    public sealed class SuperproNativeApi
    {
        private SuperproNativeApi()
        {
        }

        #region Dll Imports

        /// <summary>
        /// packetSize is passed separately because the native side receives only a pointer to the
        /// array's first byte, not its length.
        /// </summary>
        [DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproFormatPacket")]
        internal static extern ushort RNBOsproFormatPacket(byte[] packet, uint packetSize);
        
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproInitialize")]
        internal static extern ushort RNBOsproInitialize(byte[] packet);
        
		/// <summary>
		/// Searches for a key matching developerID; FindNextUnit takes only the packet, so the
		/// position it continues from is kept on the native side between calls.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproFindFirstUnit")]
        internal static extern ushort RNBOsproFindFirstUnit(byte[] packet, ushort developerID);
        
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproFindNextUnit")]
        internal static extern ushort RNBOsproFindNextUnit(byte[] packet);
        
		/// <summary>
		/// The word at address is written back through ref data; ExtendedRead also returns the
		/// access code this way, overwriting the caller's byte.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproRead" )]
        internal static extern ushort RNBOsproRead(byte[] packet, ushort address, ref ushort data);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproExtendedRead" )]
		internal static extern ushort RNBOsproExtendedRead(byte[] packet, ushort address, ref ushort data, ref byte accessCode);

		/// <summary>
		/// Write, Overwrite, Decrement and Activate each take a write password as a plain ushort,
		/// and Overwrite and Activate take two more passwords.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproWrite" )]
		internal static extern ushort RNBOsproWrite(byte[] packet, ushort writePassword, ushort address, ushort data, byte accessCode);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproOverwrite" )]
		internal static extern ushort RNBOsproOverwrite(byte[] packet, ushort writePassword, ushort overwritePassword1, ushort overwritePassword2, ushort address, ushort data, byte accessCode);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproDecrement" )]
		internal static extern ushort RNBOsproDecrement(byte[] packet, ushort writePassword, ushort address);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproActivate" )]
		internal static extern ushort RNBOsproActivate(byte[] packet, ushort writePassword, ushort activatePassword1, ushort activatePassword2, ushort address);

		/// <summary>
		/// queryData and response are caller-allocated arrays passed as pointers, so response is
		/// filled in place; response32 receives a 32-bit result, and length is capped at the ushort
		/// range.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproQuery" )]
		internal static extern ushort RNBOsproQuery(byte[] packet, ushort address, byte[] queryData, byte[] response, ref uint response32, ushort length );

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetFullStatus" )]
		internal static extern ushort RNBOsproGetFullStatus(byte[] packet);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetVersion" )]
		internal static extern ushort RNBOsproGetVersion(byte[] packet, ref byte majVerion, ref byte minVersion, ref byte revision, ref byte osDrvrType);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetKeyType" )]
		internal static extern ushort RNBOsproGetKeyType(byte[] packet, ref Int32 keyFamily, ref Int32 formFactor, ref Int32 memUsed);

		/// <summary>
		/// Takes no packet and returns nothing, so it acts on the library as a whole rather than on
		/// one packet.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproCleanup" )]
		internal static extern void RNBOsproCleanup();

		/// <summary>
		/// hardLimit is an out parameter, so the caller need not initialize it.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetHardLimit" )]
		internal static extern ushort RNBOsproGetHardLimit(byte[] packet, out ushort hardLimit);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetSubLicense" )]
		internal static extern ushort RNBOsproGetSubLicense(byte[] packet, ushort address);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproReleaseLicense" )]
		internal static extern ushort RNBOsproReleaseLicense(byte[] packet, ushort address, ref ushort numSubLic);

		/// <summary>
		/// serverName is marshalled as a null-terminated ANSI string, so characters outside the
		/// system code page may change.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproSetContactServer" )]
		internal static extern ushort RNBOsproSetContactServer(byte[] packet, [MarshalAs (UnmanagedType.LPStr)] string serverName);

		/// <summary>
		/// The name is written into a caller-supplied byte buffer whose size is passed with it, and
		/// the caller decodes the bytes itself.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetContactServer" )]
		internal static extern ushort RNBOsproGetContactServer(byte[] packet, byte[] serverNameBuffer, uint serverNameBufferSize);

		/// <summary>
		/// Takes no packet; server records go into a raw byte buffer, and numServerInfo is passed
		/// in and written back by reference.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproEnumServer" )]
		internal static extern ushort RNBOsproEnumServer(Int32 enumFlag, ushort developerID, byte[] nsproServerInfo, ref ushort numServerInfo);
		
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetKeyInfo" )]
		internal static extern ushort RNBOsproGetKeyInfo(byte[] packet, ushort developerID, ushort keyIndex, byte[] nsproMonitorInfo);

		/// <summary>
		/// Unlike GetKeyInfo, this variant takes the IDs as uint and is given the buffer size
		/// explicitly.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproGetKeyInfoEx" )]
		internal static extern ushort RNBOsproGetKeyInfoEx(byte[] packet, uint developerID, uint keyIndex, uint subLicAddress, byte[] nsproMonitorInfoEx, uint size);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproSetProtocol" )]
		internal static extern ushort RNBOsproSetProtocol(byte[] packet, Int32 protocol);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproSetHeartBeat" )]
		internal static extern ushort RNBOsproSetHeartBeat(byte[] packet, Int32 heartBeatValue);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproSetSharedLicense" )]
		internal static extern ushort RNBOsproSetSharedLicense(byte[] packet, ushort shareMainLic, ushort shareSubLic);

		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproCheckTerminalService" )]
		internal static extern ushort RNBOsproCheckTerminalService(byte[] packet, Int32 termserv);

		/// <summary>
		/// devCode is passed as raw bytes with an explicit size rather than as a string.
		/// </summary>
		[DllImport("sx32w.dll", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "RNBOsproSetDeveloperCode" )]
		internal static extern ushort RNBOsproSetDeveloperCode(byte[] packet, byte[] devCode, uint size);
        #endregion
    }
}
