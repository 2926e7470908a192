using Microsoft.Practices.EnterpriseLibrary.Validation;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galdabex.Lansario.Framework.Validator
{
    /// <summary>
    /// Classe méthode d'extension de ValidateField<T>
    /// </summary>
    public static class ExtensionsValidator
    {
        /// <summary>
        /// Teste la valeur est non null
        /// </summary>
        /// <typeparam name="T">Type du champ à valider</typeparam>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <returns>Validation de type <see cref="ValidateField"/></returns>
        public static ValidateField<T> IsExist<T>(this ValidateField<T> validateField) where T : class
        {
            if (validateField.Value == null)
                validateField.ValidResults.Add("the value is null");

            return validateField;
        }

        /// <summary>
        /// Teste la valeur est non null et non vide
        /// </summary>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <returns>Validation de type <see cref="ValidateField"/></returns>
        public static ValidateField<string> IsRequired(this ValidateField<string> validateField)
        {
            if (string.IsNullOrEmpty(validateField.Value))
                validateField.ValidResults.Add("the value is null or empty");

            return validateField;
        }

        /// <summary>
        /// Teste si l'addresse mail est valide
        /// </summary>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <returns>Validation de type <see cref="ValidateField"/></returns>
        public static ValidateField<string> IsEmail(this ValidateField<string> validateField)
        {
            // The pattern allows dot-separated atoms before the single '@' and requires at least
            // one dot in the domain part, so "user@localhost" is rejected.
            string mailExpression = @"^[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?$";

            // Null or empty text fails here and records an error rather than being skipped, so an
            // optional field needs its own presence check before calling this.
            if (string.IsNullOrEmpty(validateField.Value) || !Regex.Match(validateField.Value.ToString(), mailExpression).Success)
                validateField.ValidResults.Add("the value is an invalid mail address");

            return validateField;
        }

        /// <summary>
        /// Teste si l'addresse ip est valide
        /// </summary>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <returns>Validation de type <see cref="ValidateField"/></returns>
        public static ValidateField<string> IsAddressIP(this ValidateField<string> validateField)
        {
            string ipaddressExpression = @"^(25[0-5]|2[0-4]\d|[0-1]?\d?\d)(\.(25[0-5]|2[0-4]\d|[0-1]?\d?\d)){3}$";

            if (string.IsNullOrEmpty(validateField.Value) || !Regex.Match(validateField.Value.ToString(), ipaddressExpression).Success)
                validateField.ValidResults.Add("the value is an invalid IP address");

            return validateField;
        }

        /// <summary>
        /// Teste si la date est valide
        /// </summary>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <returns>Validation de type <see cref="ValidateField"/></returns>
        public static ValidateField<string> IsDate(this ValidateField<string> validateField)
        {
            // The result depends on the thread culture, so "13/01/2024" can pass on one machine
            // and fail on another.
            return IsDate(validateField, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Teste si la date est valide dans la culture spécifiée en paramètre.
        /// </summary>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <param name="culture">Culture spécifique</param>
        /// <returns>Validation de type <see cref="ValidateField"/></returns>
        public static ValidateField<string> IsDate(this ValidateField<string> validateField, CultureInfo culture)
        {
            DateTime value;

            // The null and empty check comes after TryParse, which returns false for null or empty
            // input, so the message is added before it is reached; it is needed only if the order
            // is swapped.
            if (!DateTime.TryParse(validateField.Value, culture.DateTimeFormat, DateTimeStyles.None, out value) || string.IsNullOrEmpty(validateField.Value.ToString()))
                validateField.ValidResults.Add("the value is an invalid date");

            return validateField;
        }

        /// <summary>
        /// Applique une regle de validation
        /// </summary>
        /// <typeparam name="TType">Type de la validation</typeparam>
        /// <typeparam name="TRule">Type de la règle de validation</typeparam>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <param name="rules">Interface de la règle de validation</param>
        /// <returns>Validation de type <see cref="ValidateField(TType)"/></returns>
        public static ValidateField<TType> ApplyRules<TType, TRule>(this ValidateField<TType> validateField, TRule rules) where TRule : IRules<TType>
        {
            // Only the rule's ErrorMessage is recorded, so a rule reports one message for every
            // kind of failure.
            if (!rules.Valid(validateField.Value))
                validateField.ValidResults.Add(rules.ErrorMessage);

            return validateField;
        }

        /// <summary>
        /// Teste tous les attributs sur l'entité, 'set-ed' avec cette méthode d'extension.
        /// Si une erreur apparait, son message est ajouté aux résultats de validation.
        /// </summary>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <returns>Validation de type <see cref="ValidateField(T)"/></returns>
        public static ValidateField<T> IsValid<T>(this ValidateField<T> validateField) where T : class
        {
            // Runs the Enterprise Library attribute and configuration validators for the value's
            // type; each failed result adds its own message, keeping the order in which they come
            // back.
            ValidationResults results = Microsoft.Practices.EnterpriseLibrary.Validation.Validation.Validate(validateField.Value);
            if (!results.IsValid)
            {
                foreach (var item in results)
                {
                    validateField.ValidResults.Add(item.Message);
                }
            }

            return validateField;
        }

        /// <summary>
        /// Ce test permet de verifier si la valeur est inférieure à une valeur spécifique
        /// </summary>
        /// <typeparam name="T">Type de la validation</typeparam>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <param name="comparisonValue">Valeur à comparer</param>
        /// <returns>Validation de type <see cref="ValidateField(T)"/></returns>
        public static ValidateField<T> IsLowerThan<T>(this ValidateField<T> validateField, T comparisonValue) where T : IComparable
        {
            // Equal values fail, so the check is strict; Value and comparisonValue must be of
            // comparable types or CompareTo throws.
            if (validateField.Value.CompareTo(comparisonValue) >= 0)
                validateField.ValidResults.Add("the value is not lower than the value to compare");

            return validateField;
        }

        /// <summary>
        /// Ce test permet de verifier si la valeur est supérieure à une valeur spécifique
        /// </summary>
        /// <typeparam name="T">Type de la validation</typeparam>
        /// <param name="validateField">Champ sur lequel s'applique la methode d'extension</param>
        /// <param name="comparisonValue">Valeur à comparer</param>
        /// <returns>Validation de type <see cref="ValidateField(T)"/></returns>
        public static ValidateField<T> IsGreaterThan<T>(this ValidateField<T> validateField, T comparisonValue) where T : IComparable
        {
            // Strict as well: a value equal to comparisonValue records an error.
            if (validateField.Value.CompareTo(comparisonValue) <= 0)
                validateField.ValidResults.Add("the value is not greater than the value to compare");

            return validateField;
        }
    }
}
