using System.Collections.Generic;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;

namespace Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager
{
    /// <summary>
    /// Gère la base des informations des équipements. InfoList est la liste partagée avec le
    /// CommunicationManager : elle est vidée, jamais remplacée.
    /// </summary>
    public class InfoListManager
    {
        /// <summary>
        /// The one lock guards both m_InfoItems and InfoList, so the two lists change together.
        /// </summary>
        private readonly object m_Lock = new object();

        private readonly List<InfoItem> m_InfoItems = new List<InfoItem>();

        /// <summary>
        /// The setter stays private so that InfoList keeps the same instance for the object's
        /// lifetime; code holding a reference sees every later change.
        /// </summary>
        public List<Information> InfoList { get; private set; }

        public InfoListManager()
        {
            InfoList = new List<Information>();
        }

        public void ClearList()
        {
            lock (m_Lock)
            {
                // Both lists are cleared under the lock so no reader sees items without their
                // informations, or the reverse.
                m_InfoItems.Clear();
                InfoList.Clear();
            }
        }

        /// <summary>
        /// Retourne l'item de l'équipement, créé au premier appel
        /// </summary>
        public InfoItem GetInfoItem(string address, string serial)
        {
            lock (m_Lock)
            {
                // An item is keyed by the address and serial pair. The same address with another
                // serial number gets its own item.
                InfoItem item = m_InfoItems.FirstOrDefault(x => x.Address == address && x.SerialNumber == serial);
                if (item == null)
                {
                    item = new InfoItem() { Address = address, SerialNumber = serial };
                    m_InfoItems.Add(item);
                }
                return item;
            }
        }

        /// <summary>
        /// Ajoute l'information à l'item et à InfoList ; une information de même numéro et libellé est remplacée
        /// </summary>
        public void AddInfo(InfoItem item, Information info)
        {
            lock (m_Lock)
            {
                // ToList takes a copy first, because removing from item.Informations while
                // enumerating it directly would throw.
                foreach (Information old in item.Informations.Where(x => x.NumberInStation == info.NumberInStation && x.Label == info.Label).ToList())
                {
                    item.Informations.Remove(old);
                    // Removes the first entry equal to old, so InfoList holds each information at
                    // most once, as long as AddInfo is its only writer.
                    InfoList.Remove(old);
                }
                item.Informations.Add(info);
                InfoList.Add(info);
            }
        }

        public Information GetInformationFromAddressAndNumberStation(int numberInStation, string address)
        {
            lock (m_Lock)
            {
                // Searches every item with this address, whatever its serial number, and returns
                // the first match in insertion order, or null.
                return m_InfoItems.Where(x => x.Address == address).SelectMany(x => x.Informations).FirstOrDefault(x => x.NumberInStation == numberInStation);
            }
        }

        public Information GetInformationFromSerialNumberAndNumberStation(int numberInStation, string serial)
        {
            lock (m_Lock)
            {
                return m_InfoItems.Where(x => x.SerialNumber == serial).SelectMany(x => x.Informations).FirstOrDefault(x => x.NumberInStation == numberInStation);
            }
        }
    }
}
