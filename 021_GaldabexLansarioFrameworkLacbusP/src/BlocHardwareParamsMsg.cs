/*
 * Block describing device hardware: battery type, device type, version and revision. Validity
 * rests on the battery type alone. The parameterless constructor seeds it with Int32.MinValue as
 * an unset marker, so BlocDataMsg.AddData rejects a block built that way until BatteryType is
 * assigned.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocHardwareParamsMsg : BlocDataMsg
    {
        #region Private variable
        private Int32 m_BatteryType;
        private DeviceType m_DeviceType;
        private Int32 m_Version;
        private Int32 m_Revision;
        #endregion

        #region Public property
        public Int32 BatteryType
        {
            get
            {
                return m_BatteryType;
            }
            set
            {
                m_BatteryType = value;
            }

        }

        public DeviceType DeviceType
        {
            get
            {
                return m_DeviceType;
            }
            set
            {
                m_DeviceType = value;
            }
        }

        public Int32 Version
        {
            get
            {
                return m_Version;
            }
            set
            {
                m_Version = value;
            }
        }


        public Int32 Revision
        {
            get
            {
                return m_Revision;
            }
            set
            {
                m_Revision = value;
            }
        }

        /// <summary>
        /// Version, revision and device type are not checked; new BlocHardwareParamsMsg(0, 0, 0) is
        /// valid because 0 differs from Int32.MinValue.
        /// </summary>
        public override Boolean IsValid
        {
            get
            {
                if (m_BatteryType != Int32.MinValue)
                    return true;
                return false;
            }
        }
        #endregion


        #region Constructor
        public BlocHardwareParamsMsg()
        {
            m_BatteryType = Int32.MinValue;
            m_DeviceType = DeviceType.Unknow;
            m_Revision = 0;
            m_Version = 0;
        }

        /// <summary>
        /// DeviceType is not a parameter and stays Unknow until set through the property.
        /// </summary>
        public BlocHardwareParamsMsg(Int32 batteryType, Int32 version, Int32 revision)
        {
            m_BatteryType = batteryType;
            m_DeviceType = DeviceType.Unknow;
            m_Version = version;
            m_Revision = revision;
        }


        #endregion
    }
}
