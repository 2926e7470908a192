/*
 * Collects, for one PLStation, the distinct NetworkStation objects reached through its numeric and
 * logical informations. The constructor stores the station, creates an empty list and fills it
 * right away, so the list is complete once construction returns; nothing in this class refills it
 * later.
 */
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using System.Collections.Generic;
using System.Linq;

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    internal class PlStationLinkedToNetworkStation
    {
        #region fields

        private PLStation m_PlStation ;
        private List<NetworkStation> m_NeworkStationList ;

        #endregion

        #region Properties

        public PLStation PlStation
        {
            get
            {
                return m_PlStation;
            }
        }

         
        public List<NetworkStation> NeworkStationList
        {
            // The live field is returned, so callers that add to or remove from it change this
            // object's contents.
            get { return m_NeworkStationList; }
        }


        #endregion

        #region Constructors

        public PlStationLinkedToNetworkStation(PLStation plStation)
        {
            m_PlStation = plStation;
            m_NeworkStationList = new List<NetworkStation>();
            Initialize();
        }


        #endregion

        #region private Methods

        /// <summary>
        /// Numeric informations are scanned before logical ones, so a station found through both
        /// keeps the position where it was first seen.
        /// </summary>
        private void Initialize()
        {
           foreach (var ni in m_PlStation.NumericInformations)
            {
                foreach (var netstation in ni.GetStations().Where(x => x is NetworkStation))
                {
                    // Duplicates are matched by Id, not by reference, so two different objects
                    // sharing an Id are kept once.
                    if (!m_NeworkStationList.Any(x => x.Id == ((NetworkStation)netstation).Id))
                    {
                        m_NeworkStationList.Add((NetworkStation) netstation);
                    }
                }
            }
           foreach (var li in m_PlStation.LogicalInformations)
            {
                foreach (var netstation in li.GetStations().Where(x => x is NetworkStation))
                {
                     if (!m_NeworkStationList.Any(x => x.Id == ((NetworkStation)netstation).Id))
                    {
                        m_NeworkStationList.Add((NetworkStation) netstation);
                    }
                }
            }
        }


        #endregion

    }
}
