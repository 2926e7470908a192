using System;

namespace Galdabex.Lansario.Framework.Common.Utils
{
    /// <summary>
    /// Conversion d'une énumération vers une autre, par le nom du membre.
    /// </summary>
    public static class Enums<T>
    {
        /// <summary>
        /// Rend le membre de TTo qui porte le nom de value (ou d'un autre nom de la même valeur).
        /// </summary>
        public static TTo Parse<TTo, TFrom>(TFrom value)
        {
            Type from = typeof(TFrom);
            if (Enum.IsDefined(typeof(TTo), value.ToString()))
                return (TTo)Enum.Parse(typeof(TTo), value.ToString());

            // la valeur a plusieurs noms : essayer les autres
            foreach (string name in Enum.GetNames(from))
            {
                if (Enum.Parse(from, name).Equals(value) && Enum.IsDefined(typeof(TTo), name))
                    return (TTo)Enum.Parse(typeof(TTo), name);
            }
            throw new ArgumentException(string.Format("{0}.{1} has no match in {2}", from.Name, value, typeof(TTo).Name));
        }
    }
}
