using System;

namespace Galdabex.Lansario.Framework.Common.Events
{
    /// <summary>
    /// Paramètres de connexion au frontal, et pointeurs (connexion, canaux) de la liaison BEEP
    /// (LacbusPcMng). Valides dès qu'une adresse et un port sont donnés.
    /// </summary>
    public class ConnexionParameters
    {
        /// <summary>
        /// Adresse du frontal (carte Ethernet du slot 0)
        /// </summary>
        public string HostAddress { get; set; }
        public int HostPort { get; set; }
        public long TimeOut { get; set; }
        public int PCNumber { get; set; }
        public string ProfileIdentpc { get; set; }
        public string ProfilePCtoFR { get; set; }
        public string ProfileFRToPC { get; set; }
        public IntPtr CnxPtr { get; set; }
        public IntPtr CnxChannelIdentpc { get; set; }
        public IntPtr CnxChannelPC2FR { get; set; }

        public bool IsValid
        {
            get { return !string.IsNullOrEmpty(HostAddress) && HostPort > 0; }
        }

        /// <summary>
        /// Connexion fermée : les pointeurs ne sont plus utilisables.
        /// </summary>
        public void Invalidate()
        {
            CnxPtr = IntPtr.Zero;
            CnxChannelIdentpc = IntPtr.Zero;
            CnxChannelPC2FR = IntPtr.Zero;
        }
    }
}
