/*
 * Exposes the native libaxl function axl_free to managed code through a P/Invoke declaration.
 */
using System;
using System.Runtime.InteropServices;

namespace Galdabex.Lansario.Framework.BeepProtocol
{
    public class AxlWrapper
    {
        [DllImport("libaxl.dll", CharSet = CharSet.Ansi)]
        public static extern void axl_free(IntPtr ptr);
    }
}
