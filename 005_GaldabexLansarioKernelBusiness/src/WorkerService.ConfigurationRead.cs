/*
 * Handles the OPC UA worker's request to read configuration by finding the matching equipment,
 * logging the request and forwarding an action to the communication manager. The equipment's name
 * goes with the action; when no equipment matches, an empty label is sent and the notification
 * still goes out.
 */
#region Using

using System;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Logger;
using Action = Galdabex.Lansario.Application.Cooperate.BusinessObjects.Action;

#endregion

namespace Galdabex.Lansario.Kernel.Business
{
    public sealed partial class WorkerService
    {
		private void OpcUaWorker_ConfigurationReadAsked(object sender, ConnexionAskedEventArgs e)
		{
            string StationAddress = e.StationAddress;
            string serialNumber = e.SerialNumber;
            Equipment equipement;
            // The identification mode decides the lookup key, serial number or station address,
            // and the first match in the list wins.
            if (m_Parameters.IdentifyBySerialNumber == true)
            {
                equipement = m_EquipmentList.FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
            else
            {
                equipement = m_EquipmentList.FirstOrDefault(x => x.Address == StationAddress);
            }
            Action action = new Action
            {
                MethodName = "RequestConfigurationParameters",
            };
            LogHandler.Write(0, LOGID, string.Format("{0}\tRequest to read configuration parameters from equipment {0}", e.StationAddress), "DebugFile", SeverityLevel.Trace);
            // The Label parameter carries the equipment name, or an empty string when the lookup
            // found nothing.
            action.AddParameters(new ActionParameter { Label = "Label", Value = equipement != null ? equipement.Name : string.Empty });
            this.CommManager.Notify(action);
        }
    }
}
