using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Galdabex.Uranus.Framework.Infrastructure
{
    /// <summary>
    /// Adresses et noms réseau du poste.
    /// </summary>
    public static class Ip
    {
        /// <summary>
        /// Indique si le texte est une adresse IP (v4 ou v6).
        /// </summary>
        public static bool IsIp(string value)
        {
            IPAddress address;
            return !string.IsNullOrEmpty(value) && IPAddress.TryParse(value, out address);
        }

        /// <summary>
        /// Noms DNS et adresses IPv4 du poste (nom court, nom complet, adresses).
        /// </summary>
        public static List<string> DnsDefaultList()
        {
            List<string> names = new List<string> { Dns.GetHostName() };
            IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
            names.Add(entry.HostName);
            names.AddRange(entry.AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).Select(x => x.ToString()));
            return names.Distinct().ToList();
        }
    }
}
