using Galdabex.Lansario.Framework.Validator.Attributes;
using System.Reflection;

namespace Galdabex.Lansario.Framework.Validator
{
    /// <summary>
    /// Classe de validation globale
    /// </summary>
    public static class ValidatorHandler
    {
        /// <summary>
        /// Méthode d'entrée pour la validation
        /// </summary>
        /// <typeparam name="T">Type de la validation</typeparam>
        /// <param name="instance">Valeur à valider</param>
        /// <returns><see cref="ValidateField{T}"/></returns>
        public static ValidateField<T> Check<T>(T instance)
        {
            // Nothing is checked here; the chained extension calls do the testing and collect the
            // messages.
            return new ValidateField<T>(instance);
        }

        /// <summary>
        /// Controle des erreurs sur les parametres d'une méthode
        /// </summary>
        /// <param name="method"></param>
        /// <param name="args"></param>
        /// Permet de controler automatiquement les invalidité de passages de paramètres.
        /// S'utilise conjointement avec des attributs sur les parametres tel que NotStringNullOrEmpty, RegExp, NotNull, ... 
        ///  
        public static void Check(MethodBase method, params object[] args)
        {
            ParameterInfo[] parameters = method.GetParameters();

            // Attributes are matched to args by position, so args must follow the declared
            // parameter order; a shorter args array throws IndexOutOfRangeException at the first
            // attributed parameter it lacks.
            for (int i = 0; i < parameters.Length; ++i)
            {
                ParameterInfo parameter = parameters[i];
                // Inherited is true, so derived attributes such as NotNull, NotStringNullOrEmpty
                // and RegExp are all found.
                object[] attributes = parameter.GetCustomAttributes(typeof(ArgumentValidationAttribute), true);

                if (attributes.Length <= 0)
                    continue;

                // The first failing attribute throws and stops the whole check; later parameters
                // are not examined.
                foreach (ArgumentValidationAttribute attribute in attributes)
                    attribute.Validate(args[i], parameter.Name);
            }
        }
    }
}
