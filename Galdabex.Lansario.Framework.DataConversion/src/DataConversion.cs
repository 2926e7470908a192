using System;
using System.Collections.Generic;
using Galdabex.Lansario.Framework.CommTransferObjectData;

namespace Galdabex.Lansario.Framework.DataConversion
{
    /// <summary>
    /// Conversion des valeurs entre la forme typée (station) et la forme banalisée (application),
    /// selon la table des informations : aucune, affine (A * x + B) ou gain (x * G).
    /// </summary>
    public class DataConversion
    {
        private const int SUCCESS = 0;
        // Table de conversion non initialisée
        private const int ERR_MAPPING_NOT_INITIALIZED = 1;
        // Information inconnue de la table
        private const int ERR_UNKNOWN_INFORMATION = 2;
        // Coefficient nul : conversion impossible
        private const int ERR_CONVERSION = 3;

        private readonly object m_Lock = new object();

        // Adresse station -> numéro de transfert -> informations
        private Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>> m_Mapping;

        /// <summary>
        /// Enregistre la table des informations (et de leurs conversions) par station.
        /// </summary>
        public bool MappingInitialize(Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>> informationTODTable, out int errCode)
        {
            errCode = SUCCESS;
            if (informationTODTable == null)
            {
                errCode = ERR_MAPPING_NOT_INITIALIZED;
                return false;
            }
            lock (m_Lock)
            {
                m_Mapping = informationTODTable;
            }
            return true;
        }

        /// <summary>
        /// Valeur reçue de la station (typée) vers la valeur de l'application (banalisée).
        /// Retourne null si l'information est inconnue ou la conversion impossible.
        /// </summary>
        public ReceivedInformationTOD ConvertTypedToBanalized(ReceivedInformationTOD typed, out int errCode)
        {
            TransmissionInformationTOD info = FindInformation(typed.StationAdress, typed.TransferNumber, out errCode);
            if (info == null)
            {
                return null;
            }

            ReceivedInformationTOD banalized = new ReceivedInformationTOD
            {
                StationSiteNumber = typed.StationSiteNumber,
                StationSerialNumber = typed.StationSerialNumber,
                StationAdress = typed.StationAdress,
                TransferNumber = typed.TransferNumber,
                Type = typed.Type,
                DataType = typed.DataType,
                Date = typed.Date,
                IsPlLocked = typed.IsPlLocked,
                Value = typed.Value
            };

            switch (info.ConversionType)
            {
                case ConversionType.Affine:
                    banalized.Value = info.AffineCoefficiantA * typed.Value + info.AffineCoefficiantB;
                    break;
                case ConversionType.Durostur:
                    banalized.Value = typed.Value * info.MultiplicationGain;
                    break;
            }
            return banalized;
        }

        /// <summary>
        /// Consigne de l'application (banalisée) vers la valeur envoyée à la station (typée, double).
        /// Retourne null si l'information est inconnue ou la conversion impossible.
        /// </summary>
        public TransmissionInformationTOD ConvertBanalizedTotyped(TransmissionInformationTOD banalized, out int errCode)
        {
            TransmissionInformationTOD info = FindInformation(banalized.StationAddress, banalized.TransferNumber, out errCode);
            if (info == null)
            {
                return null;
            }

            double value = Convert.ToDouble(banalized.Value);
            switch (info.ConversionType)
            {
                case ConversionType.Affine:
                    if (info.AffineCoefficiantA == 0)
                    {
                        errCode = ERR_CONVERSION;
                        return null;
                    }
                    value = (value - info.AffineCoefficiantB) / info.AffineCoefficiantA;
                    break;
                case ConversionType.Durostur:
                    if (info.MultiplicationGain == 0)
                    {
                        errCode = ERR_CONVERSION;
                        return null;
                    }
                    value = value / info.MultiplicationGain;
                    break;
            }

            return new TransmissionInformationTOD
            {
                StationSiteNumber = banalized.StationSiteNumber,
                StationSerialNumber = banalized.StationSerialNumber,
                StationAddress = banalized.StationAddress,
                TransferNumber = banalized.TransferNumber,
                Protocol = banalized.Protocol,
                NodeName = banalized.NodeName,
                NodeValue = banalized.NodeValue,
                DataType = banalized.DataType,
                InformationType = banalized.InformationType,
                TransferType = banalized.TransferType,
                PLLock = banalized.PLLock,
                PLLockIHM = banalized.PLLockIHM,
                ConversionType = ConversionType.None,
                Value = value
            };
        }

        private TransmissionInformationTOD FindInformation(string stationAddress, int transferNumber, out int errCode)
        {
            errCode = SUCCESS;
            lock (m_Lock)
            {
                if (m_Mapping == null)
                {
                    errCode = ERR_MAPPING_NOT_INITIALIZED;
                    return null;
                }
                Dictionary<int, List<TransmissionInformationTOD>> station;
                List<TransmissionInformationTOD> infos;
                if (stationAddress == null || !m_Mapping.TryGetValue(stationAddress, out station)
                    || !station.TryGetValue(transferNumber, out infos) || infos.Count == 0)
                {
                    errCode = ERR_UNKNOWN_INFORMATION;
                    return null;
                }
                return infos[0];
            }
        }
    }
}
