using System;

namespace Galdabex.Lansario.Framework.Validator.Attributes
{
    /// <summary>
    /// class de type attribut pour valider un argument/parametre
    /// </summary>
    public abstract class ArgumentValidationAttribute : Attribute
    {
        /// <summary>
        /// Valide si la valeur n'est pas null
        /// </summary>
        /// <param name="value">Valeur à controler</param>
        /// <param name="argumentName">Nom de l'argument controé</param>
        public virtual void Validate(object value, string argumentName)
        {
            // The parameter name is passed to the exception, so callers can tell which argument
            // failed.
            if (value == null)
                throw new ArgumentNullException(argumentName, argumentName + " must not be 'Null'");
        }
    }
}
