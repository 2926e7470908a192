using System;
using System.Collections.Generic;
using System.Linq;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Application.Cooperate.DataTransfer.Services
{
    /// <summary>
    /// Ordres envoyés à un PL. Les producteurs et le traitement emploient des noms
    /// différents pour un même ordre : ce sont les mêmes valeurs. Une consigne directe
    /// (TypePlDirect) part par un appel d'interrogation, qui écrit les consignes en attente
    /// (Consigne) avant de lire la station : l'ordre reste dans la liste pendant l'appel.
    /// </summary>
    public enum TypeOfComIpTransfertObject
    {
        INTERROGATION_PL = 0,
        ModbusSwithchToTPStd = INTERROGATION_PL,
        TypePlDirect = INTERROGATION_PL,
        Consigne = INTERROGATION_PL,
        EXPLOITATION = 1,
        ExploaitationMapRequest = EXPLOITATION,
        MAINTENANCEMNT = 2,
        SwithchTpStdWithMaintaining = MAINTENANCEMNT,
        Maintenance = MAINTENANCEMNT,
        PL_CONFIGURATION = 3,
        ExploaitationRequest = PL_CONFIGURATION,
        DMD = 4,
    }

    /// <summary>
    /// Priorité des ordres (un rappel est un acquittement)
    /// </summary>
    public enum PriorityCommunication
    {
        Normale = 1,
        Acquittement = 5,
    }

    /// <summary>
    /// Etat d'un ordre direct
    /// </summary>
    public enum PlStateOrder
    {
        WaitingSendingDone = 0,
    }

    /// <summary>
    /// Ordre à exécuter pour un PL
    /// </summary>
    public class ComIpTransfertObject
    {
        public ComIpTransfertObject(string stationSiteLabel, int minuteMaintainTime, int linkNumber, InitComIp plInfos,
            object data, LacbusRtuMsg lacbusRtuMsg, TypeOfComIpTransfertObject type, int priority)
        {
            StationSiteLabel = stationSiteLabel;
            MinuteMaintainTime = minuteMaintainTime;
            LinkNumber = linkNumber;
            PLinfos = plInfos;
            LacbusRtuMsg = lacbusRtuMsg;
            Type = type;
            Priority = priority;
        }

        public string StationSiteLabel { get; private set; }
        public int MinuteMaintainTime { get; private set; }
        public int LinkNumber { get; set; }
        public InitComIp PLinfos { get; private set; }
        public LacbusRtuMsg LacbusRtuMsg { get; private set; }
        public TypeOfComIpTransfertObject Type { get; private set; }
        public int Priority { get; private set; }
        public string ConsigneName { get; set; }
        public string ConsigneValue { get; set; }
    }

    /// <summary>
    /// Liste des ordres en attente pour un PL
    /// </summary>
    public class ActionPL
    {
        public readonly object m_OrderListLock = new object();

        public ActionPL(int priorityCurrentAction, SynchronizedCollection<ComIpTransfertObject> orderList, DateTime date)
        {
            PriorityCurrentAction = priorityCurrentAction;
            OrderList = orderList;
            Date = date;
        }

        public int PriorityCurrentAction { get; set; }
        public SynchronizedCollection<ComIpTransfertObject> OrderList { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// Priorité la plus haute des ordres en attente
        /// </summary>
        public int PlMaxPriority
        {
            get
            {
                lock (m_OrderListLock)
                {
                    return (OrderList == null || OrderList.Count == 0) ? 0 : OrderList.Max(x => x.Priority);
                }
            }
        }
    }
}
