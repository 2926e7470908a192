using System;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;

namespace Galdabex.Lansario.Application.Kernel.Kernel.Business
{
    /// <summary>
    /// Conversion des objets de configuration en objets du serveur OPC UA
    /// </summary>
    public static class Converter
    {
        public static OpcEquipment EquipmentToOPCEquipment(Equipment p_Equipment)
        {
            return new OpcEquipment()
            {
                Name = p_Equipment.Name,
                General_Address = p_Equipment.Address,
                General_SerialNumber = p_Equipment.SerialNumber,
                General_Type = p_Equipment.Type.ToString()
            };
        }

        /// <summary>
        /// Les getters de ClientId lèvent une exception sur un client mal configuré
        /// </summary>
        public static OpcClient ClientIdToOPCClient(ClientId p_Client)
        {
            return new OpcClient()
            {
                UserIdentityToken = ToEnum<EnumOpcIdentityToken>(p_Client.UserIdentityToken),
                Name = p_Client.Name,
                UserName = p_Client.UserName,
                Password = p_Client.Password,
                Redundancy = p_Client.Redundancy
            };
        }

        public static OpcEndPoint EndPointToOPCEndPoint(EndPoint p_EndPoint)
        {
            return new OpcEndPoint()
            {
                MessageSecurityMode = ToEnum<EnumOpcSecurityMode>(p_EndPoint.MessageSecurityMode),
                SecurityPolicy = ToEnum<EnumOpcSecurityPolicy>(p_EndPoint.SecurityPolicy),
                TransportProfile = (int)p_EndPoint.TransportProfile
            };
        }

        /// <summary>
        /// Les deux énumérations portent les mêmes noms
        /// </summary>
        private static T ToEnum<T>(Enum p_Value)
        {
            return (T)Enum.Parse(typeof(T), p_Value.ToString());
        }
    }
}
