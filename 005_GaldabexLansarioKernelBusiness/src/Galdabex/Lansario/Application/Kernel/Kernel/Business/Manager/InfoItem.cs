using System.Collections.Generic;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;

namespace Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager
{
    /// <summary>
    /// Informations d'un équipement, repéré par son adresse et son numéro de série
    /// </summary>
    public class InfoItem
    {
        public string Address;

        public string SerialNumber;

        public List<Information> Informations = new List<Information>();
    }
}
