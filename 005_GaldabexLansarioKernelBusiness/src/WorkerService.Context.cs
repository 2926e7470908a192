using System;
using System.IO;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;
using Galdabex.Lansario.Framework.Logger;
using PLLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;

namespace Galdabex.Lansario.Kernel.Business
{
    /// <summary>
    /// Membres de WorkerService utilisés par les autres parties de la classe
    /// </summary>
    public sealed partial class WorkerService
    {
        /// <summary>
        /// Protège m_EquipmentConfig
        /// </summary>
        private readonly object m_EquipmentConfigLock = new object();

        /// <summary>
        /// Supprime les fichiers de contexte (démarrage en mode sans échec)
        /// </summary>
        private void RemoveAllCtxFile()
        {
            if (!Directory.Exists(ContextManager.CONTEXT_FULLFILEPATH))
                return;

            foreach (string file in Directory.GetFiles(ContextManager.CONTEXT_FULLFILEPATH, "*.ctx"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, LOGID, string.Format("Context file {0} not deleted: {1}", file, ex.Message), "DebugFile", SeverityLevel.Medium);
                }
            }
        }

        /// <summary>
        /// Publie les voies de l'équipement avec leur valeur et une qualité mauvaise
        /// </summary>
        private void SetBadQualityToEquipmentItems(string p_Address, string p_SerialNumber)
        {
            InfoItem item = infoListManager.GetInfoItem(p_Address, p_SerialNumber);
            foreach (Information info in item.Informations.ToArray())
            {
                object value = info is LogicalInformation ? (object)(info as LogicalInformation).Value : (info as NumericInformation)?.Value;
                OpcUaWorker.NotifyCurrentState(info.ParentStation.Label, p_Address, p_SerialNumber, info.NumberInStation, value, DateTime.UtcNow, info.IsPLLocked == PLLockState.Locked, true);
            }
        }

        /// <summary>
        /// Information signalant la présence d'une nouvelle configuration dans l'équipement
        /// </summary>
        private void CreateNewConfigurationInformation(Station stationBO)
        {
            var newConfigInfo = new LogicalInformation()
            {
                Category = Category.RtuConnection,
                Label = EnumEquipmentProperty.Connection_ConfigurationDate.ToString(), // nom cherché par SetNewConfigFlag (012)
                Value = false,
                Archiving = false,
                ParentStation = stationBO
            };
            newConfigInfo.NumberInStation = Station.GetFirstAvailableNumberInStation<Information>(stationBO.ConcatInformations(), DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION);

            stationBO.AddLogicalInformations(newConfigInfo);
        }
    }
}
