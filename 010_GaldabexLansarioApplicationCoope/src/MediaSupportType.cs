/*
 * Describes one transmission medium of a CommunicationModel: its kind, a failure attempt count
 * defaulting to 3, a database key left at -2 until assigned, and a back link to the owning model.
 * The back-link setter and the model's Add and Remove methods call each other, so the model's list
 * and this link stay in step.
 */
using System;
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Communication Support.
    /// </summary>
    [Serializable]
    public class MediaSupportType
    {
        #region Attributes
        private SupportKind m_Kind;
        private int m_FailureAttemptCount = 3;
        private int m_Id = -2;
        private CommunicationModel m_CommunicationModel;
        #endregion

        #region Operations

        #region Getters/Setters

        /// <summary>
        /// Gets and sets the parent communication model.
        /// </summary>
        public CommunicationModel CommunicationModel
        {
            get { return this.m_CommunicationModel; }
            set
            {
                // Setting the model already linked does nothing. Otherwise the link is cleared
                // before the old model is told, so its RemoveMediaSupportTypes, which sets this
                // property to null, re-enters with nothing to undo. For example, moving from model
                // A to model B removes the medium from A's list, queuing it in A's old list when
                // Id is not -2. B.AddMediaSupportTypes then finds the link already set to B and
                // does not set it again.
                if ((this.m_CommunicationModel == null) || (!this.m_CommunicationModel.Equals(value)))
                {
                    CommunicationModel oldCommunicationModel = m_CommunicationModel;
                    m_CommunicationModel = null;
                    if (oldCommunicationModel != null)
                    {
                        oldCommunicationModel.RemoveMediaSupportTypes(this);
                    }
                    if (value != null)
                    {
                        m_CommunicationModel = value;
                        m_CommunicationModel.AddMediaSupportTypes(this);
                    }
                }
            }
        }

        public int FailureAttemptCount
        {
            get { return m_FailureAttemptCount; }
            set { m_FailureAttemptCount = value; }
        }

        /// <summary>
        /// Gets and sets the (database) primary key of the transmission facility.
        /// </summary>
        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        /// <summary>
        /// Gets and sets the transmission facility type.
        /// </summary>
        public SupportKind Kind
        {
            get { return m_Kind; }
            set
            {
                m_Kind = value;
            }
        }
        #endregion
        #endregion

        #region Overrides

        public ValidateField<MediaSupportType> Validate()
        {
            return ValidatorHandler.Check(this).IsValid();
        }

        #endregion
    }
}
