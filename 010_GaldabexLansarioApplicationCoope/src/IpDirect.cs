/*
 * A direct-IP front end that takes its card list, read-only guard and settings from FrontEnd, and
 * adds only a Clone that always throws NotSupportedException plus a validation call.
 */
using System;
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Station front-end used for direct IP communication;
    /// </summary>
    [Serializable]
    public class IpDirect : FrontEnd
    {
        #region Overrides

        public override object Clone()
        {
            throw new NotSupportedException();
        }

        public ValidateField<IpDirect> Validate()
        {
            return ValidatorHandler.Check(this).IsValid();
        }

        #endregion

    }
}
