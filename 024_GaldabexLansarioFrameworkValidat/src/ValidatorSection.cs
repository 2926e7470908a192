using Microsoft.Practices.EnterpriseLibrary.Validation.Configuration;
using System.Configuration;
using System.Linq;

namespace Galdabex.Lansario.Framework.Validator
{
    /// <summary>
    /// Class d'aide à la gestion des validateurs via app.config
    /// </summary>
    public static class ValidatorSection
    {
        /// <summary>
        /// Renseigne l'objet de validation pour le type/propriété/validator spécifié
        /// </summary>
        /// <param name="typeName">Nom du type validé</param>
        /// <param name="propertyName">Nom de la propriété sur laquelle applique la validation</param>
        /// <param name="validatorName">Nom du validateur</param>
        /// <returns><see cref="ValidatorData "/></returns>
        private static ValidatorData GetValidatorData(string typeName, string propertyName, string validatorName)
        {
            ValidatorData validatorData = null;

            // Reads the "validation" section of the application configuration; if the section is
            // missing the cast yields null and the next line throws NullReferenceException.
            var vsettings = (ValidationSettings)ConfigurationManager.GetSection("validation");

            var validatedTypeReference = vsettings.Types.FirstOrDefault(vtr => vtr.Name == typeName);
            if (validatedTypeReference == null)
                return validatorData;

            // Only the ruleset named "default" is searched; rules held in any other ruleset are
            // never found.
            var ruleset = validatedTypeReference.Rulesets.FirstOrDefault(x => x.Name == "default");
            if (ruleset == null)
                return validatorData;

            var validatedPropertyReference = ruleset.Properties.FirstOrDefault(prop => prop.Name == propertyName);
            if (validatedPropertyReference == null)
                return validatorData;

            // Every lookup uses exact, case-sensitive name matching, and the first match wins when
            // names are duplicated.
            return validatorData = validatedPropertyReference.Validators.FirstOrDefault(v => v.Name == validatorName);
        }

        /// <summary>
        /// Renseigne l'objet de validation pour le type/propriété/validator spécifié
        /// </summary>
        /// <param name="typeName">Nom du type validé</param>
        /// <param name="propertyName">Nom de la propriété sur laquelle applique la validation</param>
        /// <param name="validatorName">Nom du validateur</param>
        /// <returns><see cref="int"/></returns>
        public static int? GetUpperBoundStringValidator(string typeName, string propertyName, string validatorName)
        {
            int? upperBound = null;

            // The cast returns null for a validator of another kind as well as for a missing one,
            // so both give a null bound.
            StringLengthValidatorData validatorData = GetValidatorData(typeName, propertyName, validatorName) as StringLengthValidatorData;
            if (validatorData == null)
                return upperBound;
            else
                upperBound = validatorData.UpperBound;

            return upperBound;
        }
    }
}
