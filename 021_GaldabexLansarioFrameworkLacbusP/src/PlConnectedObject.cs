/*
 * Describes one connected device: endpoint string, name, address, serial number, a
 * secured-connection flag and two identification codes. The only constructor requires the endpoint
 * and starts every other field empty, zero or false, so PlAddress is String.Empty rather than
 * null. LacbusRtuMsg tests that address with string.IsNullOrEmpty before copying it.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class PlConnectedObject
    {
        #region Public Attributs
        private string m_EndPoint;
        private string m_Name;
        private string m_plAddress;
        private UInt64 m_serialNumber;
        /// <summary>
        /// Both codes are set to 0 by the constructor, and no property exposes them.
        /// </summary>
        private Int32 m_CodeIdentification_1;
        private Int32 m_CodeIdentification_2;
        private bool m_securedConnection;
        #endregion

        #region Properties
        public string EndPoint
        {
            get { return m_EndPoint; }
            set { m_EndPoint = value; }
        }

        public string PlAddress
        {
            get { return m_plAddress; }
            set { m_plAddress = value; }
        }

        public UInt64 SerialNumber
        {
            get { return m_serialNumber; }
            set { m_serialNumber = value; }
        }

        public bool SecuredConnection
        {
            get { return m_securedConnection; }
            set { m_securedConnection = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        #endregion

        #region Constructor
        public PlConnectedObject(string endPoint)
        {
            m_EndPoint = endPoint;
            m_plAddress = string.Empty;
            m_serialNumber = 0;
            m_CodeIdentification_1 = 0;
            m_CodeIdentification_2 = 0;
            SecuredConnection = false;
            m_Name = string.Empty;
        }
        #endregion
    }
}
