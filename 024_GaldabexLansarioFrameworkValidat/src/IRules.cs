namespace Galdabex.Lansario.Framework.Validator
{
    /// <summary>
    /// Classe Interface de base pour la validation
    /// </summary>
    public interface IRules<T>
    {
        /// <summary>
        /// Message d'erreur
        /// </summary>
        string ErrorMessage { get; }

        /// <summary>
        /// Méthode de validation
        /// </summary>
        /// <param name="instance">content à tester</param>
        /// <returns><c>True</c> si le content es valide</returns>
        bool Valid(T instance);
    }
}
