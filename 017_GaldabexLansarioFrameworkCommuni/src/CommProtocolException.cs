/*
 * Exception for communication-protocol errors that adds no data of its own; each constructor only
 * forwards to the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization; // SerializationInfo

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    [Serializable]
	public class CommProtocolException : Exception
	{
		#region Constructor

		public CommProtocolException() : base() { }
		public CommProtocolException(String message) : base(message) { }
		public CommProtocolException(String message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// Serialization constructor that [Serializable] exceptions use to rebuild the message and
		/// inner exception.
		/// </summary>
		protected CommProtocolException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		#endregion
	}
}
