using System;

namespace NormeTra.UaBase
{
	#region Event Arguments for Certificate Validation
	/// <summary>
	/// The certificate validation arguments.
	/// </summary>
	public class CertificateValidationEventArgs : EventArgs
	{
		#region Private fields
		/// <summary>
		/// Never reassigned after construction; only Accept and AcceptAll can change once the
		/// handler receives the arguments.
		/// </summary>
		private StatusCode m_error;
		private ICertificate m_certificate;
		private ICertificate[] m_issuers;
		private string m_endpointUrl;
		private ICertificateStore m_trustedStore;
		private ICertificateStore m_issuerStore;
		private bool m_accept;
		private bool m_acceptAll;
		#endregion
		
		#region Constructors

		/// <summary>
		/// Internal so that only this library raises validation events; both decision flags start
		/// false, so the certificate is rejected unless a handler sets one.
		/// </summary>
		internal CertificateValidationEventArgs(
			string endpointUrl,
			ICertificateStore trustedStore,
			ICertificateStore issuerStore,
			StatusCode error,
			ICertificate certificate,
			params ICertificate[] issuers)
		{
			m_endpointUrl  = endpointUrl;
			m_trustedStore = trustedStore;
			m_issuerStore  = issuerStore;
			m_error        = error;
			m_certificate  = certificate;
			// The params array is stored as passed, so it is empty, not null, when no issuers are
			// given, and a caller passing its own array shares it with handlers.
			m_issuers      = issuers;
		}
		#endregion
		
		/// <summary>
		/// Gets the error is produced by the certificate validation.
		/// </summary>
		public StatusCode Error
		{
			get {return m_error;}
		}

		/// <summary>
		/// Gets the certificate being validated.
		/// </summary>
		public ICertificate Certificate
		{
			get { return m_certificate; }
		}

		/// <summary>
		/// Gets the the certificates of the issuing authorities.
		/// </summary>
		public ICertificate[] Issuers
		{
			get { return m_issuers; }
		}

		/// <summary>
		/// Gets the url of the endpoint being called. 
		/// </summary>
		public string EndpointUrl
		{
			get { return m_endpointUrl; }
		}

		/// <summary>
		/// Gets the the store that will be used to save the certificate.
		/// </summary>
		public ICertificateStore TrustedStore
		{
			get { return m_trustedStore; }
		}

		/// <summary>
		/// Gets the the store that will be used to save the certificate.
		/// </summary>
		public ICertificateStore IssuerStore
		{
			get { return m_issuerStore; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:NormeTra.UaBase.CertificateValidationEventArgs"/> is accepted.
		/// </summary>
		/// <value><c>true</c> if accept; otherwise, <c>false</c>.</value>
		public bool Accept
		{
			get	{ return m_accept; }
			set	{ m_accept = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether all certificate accept.
		/// </summary>
		/// <value><c>true</c> if accept all; otherwise, <c>false</c>.</value>
		public bool AcceptAll
		{
			// Set independently of Accept; this class never links the two flags, so a handler may
			// set either or both.
			get	{ return m_acceptAll; }
			set { m_acceptAll = value; }
		}
	}
	#endregion
}
