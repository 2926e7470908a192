/*
 * Holds one archived value read back from a history: a direction code, information number,
 * transmission type, archive timestamp, data type and a double value. The parameterless
 * constructor fills every field with a sentinel (Int32.MinValue, DateTime.MinValue,
 * DataType.Undef, Double.MinValue) or Banalized. IsValid later tests two of those sentinels, so an
 * object counts as valid only once both its Date and Value hold real values.
 * BlocInfosHistoryMsg.AddArchive relies on IsValid to refuse such unfilled records.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class ArchivedInformationMsg
    {
        #region Private Attributs

        // Direction de l'information ( R, W ou U)
        private int m_Direction;
        // Numéro de l'information
        private int m_Number;
        // Type d'information
        private TransmissionTypeMsg m_Type;
        // Date d’archivage du fait d’une demande de sauvegarde ou de la disparition d'un tarif horaire
        private DateTime m_Date;
        /// <summary>
        /// Data type of the stored value; DataType.Undef after the parameterless constructor, and
        /// IsValid does not consult it.
        /// </summary>
        private DataType m_DataType;
        // Valeur de l'information
        private double m_Value;
        #endregion

        #region Public Property
        public int Direction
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

        public int Number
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

        public TransmissionTypeMsg Type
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

        public DataType DataType
        {
            get
            {
                return m_DataType;
            }
            set
            {
                m_DataType = value;
            }
        }

        public double Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }

        /// <summary>
        /// Only Date and Value are tested, so Direction, Number and Type may still hold their
        /// sentinels. A Value of exactly Double.MinValue counts as unset: Value = -1.0 with a real
        /// date passes, while the default Double.MinValue fails even with a date.
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                if ( (Date != DateTime.MinValue) &&
                    (m_Value > Double.MinValue) )
                    return true;
                else
                    return false;
            }
        }

        #endregion

        // Constructeur
        public ArchivedInformationMsg()
        {
            Direction = Int32.MinValue;
            Number = Int32.MinValue;
            Type = TransmissionTypeMsg.Banalized;
            Date = DateTime.MinValue;
            DataType = DataType.Undef;
            Value = Double.MinValue;
        }

        /// <summary>
        /// Sets Date through the property and the rest straight into the fields; both routes give
        /// the same result because the setters only store the value.
        /// </summary>
        public ArchivedInformationMsg(DateTime dt, Int32 direction, Int32 number, TransmissionTypeMsg infoType,DataType datatype, Double value)
        {
            Date = dt;
            m_Direction = direction;
            m_Number = number;
            m_Type = infoType;
            m_DataType = datatype;
            m_Value = value;
        }
    }
}
