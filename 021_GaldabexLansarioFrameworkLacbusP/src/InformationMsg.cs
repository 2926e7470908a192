/*
 * One information point exchanged with the device: direction, lock state, number, transmission
 * type, data type, an untyped value and a date. The value is converted on every read according to
 * Type, so the type field decides what Value returns, not the runtime type of what was stored.
 * IsValid needs a defined direction, a real number and a non-zero data type; the block classes use
 * it to filter what they accept.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class InformationMsg
    {
        // Longueur maximale (octets) d'une information texte
        public const int MAXLENGTHOFTEXTITEMINBYTE = 32;

        #region Private Attributs
        // Direction de l'information ( R, W ou U)
        private InformationDirection m_Direction;
        /// <summary>
        /// Every constructor sets this to PLUnlocked.
        /// </summary>
        private PLLockState m_PLLock;
        // Numéro de l'information
        private Int32 m_Number;
        // Type d'information
        private TransmissionTypeMsg m_InformationType;
        // Type de donnée
        private DataType m_Type;
        // Valeur de l'information
        private Object m_Value;
        // Date de l'information courante ou mémorisée
        private DateTime m_Date;

        #endregion

        #region Public Property
        public InformationDirection Direction
        {
            get
            {
                return m_Direction;
            }
            set
            {
                m_Direction = value;
            }
        }

        public PLLockState PLLock
        {
            get
            {
                return m_PLLock;
            }
            set
            {
                m_PLLock = value;
            }
        }

        public Int32 Number
        {
            get
            {
                return m_Number;
            }
            set
            {
                m_Number = value;
            }
        }

        public TransmissionTypeMsg InformationType
        {
            get
            {
                return m_InformationType;
            }
            set
            {
                m_InformationType = value;
            }
        }

        public DataType Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                m_Type = value;
            }
        }

        public Boolean IsNumeric
        {
            get
            {
                if ((m_Type == DataType.Reel32) ||
                    (m_Type == DataType.Reel64))
                    return true;
                return false;
            }
        }

        public Boolean IsLogical
        {
            get
            {
                if (m_Type == DataType.Logical)
                    return true;
                return false;
            }
        }

        public Boolean IsString
        {
            get
            {
                if (m_Type == DataType.String)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Conversion happens on read: with Type Reel32 and a stored Boolean true the getter
        /// returns 1.0, and with Type Logical and a stored double 0 it returns false. The String
        /// branch is a cast, so a non-string stored under Type String throws InvalidCastException.
        /// Types other than the four handled return the stored object unchanged.
        /// </summary>
        public Object Value
        {
            get
            {
                if (IsLogical)
                    return Convert.ToBoolean(m_Value);
                if (IsNumeric)
                    return Convert.ToDouble(m_Value);
                if (IsString)
                    return (String)m_Value;

                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }

        public DateTime Date
        {
            get
            {
                return m_Date;
            }
            set
            {
                m_Date = value;
            }
        }

        /// <summary>
        /// Value, Date and the flags are not examined. The parameterless constructor leaves
        /// Direction Undef and Number at Int32.MinValue, so its result stays invalid until both are
        /// set.
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                if ((m_Direction != InformationDirection.Undef) &&
                    (m_Number != Int32.MinValue) &&
                    (m_Type != default(DataType)))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Active and Forced start false; no constructor sets them.
        /// </summary>
        public Boolean Active { get; set; }

        public Boolean Forced { get; set; }
        #endregion

        // Constructeur
        public InformationMsg()
        {
            // Date is not set in any constructor and keeps DateTime.MinValue.
            Direction = InformationDirection.Undef;
            PLLock = PLLockState.PLUnlocked;
            Number = Int32.MinValue;
            Type = DataType.Reel32;
            Value = (object)Double.MinValue;
            InformationType = TransmissionTypeMsg.Banalized;
        }

        // Constructeur
        public InformationMsg(InformationDirection direction, Int32 number, TransmissionTypeMsg infoType, DataType type, Double value)
        {
            Direction = direction;
            Number = number;
            InformationType = infoType;
            Type = type;
            // The double is boxed as given and Type decides how it reads back, so DataType.Logical
            // with 2.5 makes Value return true.
            Value = value;
            PLLock = PLLockState.PLUnlocked;
        }

        // Constructeur
        public InformationMsg(InformationDirection direction, Int32 number, TransmissionTypeMsg infoType, DataType type, Boolean value)
        {
            Direction = direction;
            Number = number;
            InformationType = infoType;
            Type = type;
            // The Boolean is boxed as given; with Type Reel64 it reads back as 1.0 or 0.0.
            Value = value;
            PLLock = PLLockState.PLUnlocked;
        }
    }
}
