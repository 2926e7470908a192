using System;
using System.Collections.Generic;
using Galdabex.Uranus.Framework.Logger;

namespace Galdabex.Uranus.Framework.Infrastructure
{
    /// <summary>
    /// Stand-in for the IIS HTTPS binding (no IIS under Mono/Linux): the binding is recorded and traced.
    /// </summary>
    public class Iis
    {
        /// <summary>
        /// Liaisons enregistrées : (site, port) vers l'empreinte du certificat.
        /// </summary>
        public static readonly Dictionary<Tuple<int, int>, string> Bindings = new Dictionary<Tuple<int, int>, string>();

        /// <summary>
        /// Lie le certificat au port HTTPS du site.
        /// </summary>
        public bool CreateLink(byte[] certificateHash, int siteId, int port, bool replace)
        {
            Tuple<int, int> key = Tuple.Create(siteId, port);
            if (!replace && Bindings.ContainsKey(key))
            {
                return false;
            }

            Bindings[key] = BitConverter.ToString(certificateHash).Replace("-", string.Empty);
            Log.Write("Iis.CreateLink", string.Format("site {0} port {1} : {2}", siteId, port, Bindings[key]), Severity.Information);
            return true;
        }
    }
}
