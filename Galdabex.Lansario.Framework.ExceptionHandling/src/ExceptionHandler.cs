using System;

namespace Galdabex.Lansario.Framework.ExceptionHandling
{
    /// <summary>
    /// Nom sous lequel le code Lansario appelle le gestionnaire d'exceptions d'Uranus (028) :
    /// politique "Default" du fichier .config du programme (section exceptionHandling).
    /// </summary>
    public static class ExceptionHandler
    {
        /// <summary>
        /// Traite l'exception ; rend vrai si l'appelant doit la relancer.
        /// </summary>
        public static bool HandleException(Exception ex)
        {
            return Galdabex.Uranus.Framework.Exception.ExceptionHandler.HandleException(ex);
        }
    }
}
