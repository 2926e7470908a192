using System;

namespace Galdabex.Lansario.Framework.Modbus.Device
{
    /// <summary>
    /// Réponse d'exception Modbus reçue de l'esclave
    /// </summary>
    [Serializable]
    public class SlaveException : Exception
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public SlaveException(byte functionCode, byte exceptionCode)
            : base(string.Format("Modbus exception response: function {0}, exception code {1}", functionCode, exceptionCode))
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }

        /// <summary>
        /// Code fonction de la requête
        /// </summary>
        public byte FunctionCode { get; private set; }

        /// <summary>
        /// Code d'exception renvoyé
        /// </summary>
        public byte SlaveExceptionCode { get; private set; }
    }
}
