#region Using Directives

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

#endregion

namespace NormeTra.UaBase
{
	#region SecurityUtils Class

	/// <summary>
	/// A set of security utility functions.
	/// </summary>
	public static class SecurityUtils
	{
		#region Certificate Store Functions

		/// <summary>
		/// Creates a certificate store using the path specified by the URL.
		/// </summary>
		/// <param name="storePath">The store path.</param>
		/// <returns>A certificate store object.</returns>
		public static ICertificateStore CreateStore(string storePath)
		{
			return CreateStore(storePath, false);
		}

		/// <summary>
		/// Creates a certificate store using the path specified by the URL.
		/// </summary>
		/// <param name="storePath">The store path.</param>
		/// <param name="noPrivateKeys">Set to true if private key access is not required.</param>
		/// <returns>A certificate store object.</returns>
		public static ICertificateStore CreateStore(string storePath, bool noPrivateKeys)
		{
			// The two-argument overload is the only place that checks storePath for null.
			if (storePath == null)
			{
				throw new ArgumentNullException("storePath");
			}

			// Windows stores can't be opened as they just specify the root node.
			if (IsWindowStorePath(storePath))
			{
				return new WindowsCertificateStore(storePath);
			}

			// all other stores are directories on disk.
			return new DirectoryCertificateStore(storePath, noPrivateKeys);
		}

		/// <summary>
		/// Creates a certificate store using the name of a plugin.
		/// </summary>
		/// <remarks>
		/// Null can be passed as the store type to open the default store.
		/// </remarks>
		/// <param name="storeType">The type of the certificate store.</param>
		/// <param name="storePath">The store path.</param>
		/// <param name="noPrivateKeys">Set to true if private key access is not required.</param>
		/// <returns>A certificate store object.</returns>
		public static ICertificateStore CreateStore(string storeType, string storePath, bool noPrivateKeys)
		{
            return SecurityUtils.CreateStore(storePath, noPrivateKeys);
		}

		/// <summary>
		/// Checks the path to see if it is a windows certificate store and not a directory.
		/// </summary>
		/// <param name="storePath">The store path.</param>
		/// <returns>True if the store path is a Windows store.</returns>
		public static bool IsWindowStorePath(string storePath)
		{
			// Windows stores can't be opened as they just specify the root node.
			if (storePath.StartsWith("LocalMachine\\", StringComparison.OrdinalIgnoreCase) ||
				storePath.StartsWith("CurrentUser\\", StringComparison.OrdinalIgnoreCase) ||
				storePath.StartsWith("Service\\", StringComparison.OrdinalIgnoreCase) ||
				storePath.StartsWith("User\\", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			// all other stores are directories on disk.
			return false;
		}
		#endregion

		#region Certificate Functions

		/// <summary>
		/// Creates a managed object by parsing the DER data.
		/// </summary>
		/// <param name="bytes">A DER encoded certificate.</param>
		/// <returns>The certificate</returns>
		public static ICertificate LoadCertificate(byte[] bytes)
		{
			// check for null
			if (ByteString.IsNull(bytes))
			{
				return null;
			}

			return new Certificate(bytes);
		}

		/// <summary>
		/// Creates a managed object by parsing the PKCS#12 data.
		/// </summary>
		/// <param name="bytes">A PKCS#12 encoded certificate.</param>
		/// <param name="password">The password used to encrypt the PKCS#12.</param>
		/// <returns>The certificate</returns>
		public static ICertificate LoadCertificate(byte[] bytes, string password)
		{
			// check for null
			if (ByteString.IsNull(bytes))
			{
				return null;
			}

			return new Certificate(bytes, password);
		}

		/// <summary>
		/// Creates a managed object by parsing an existing certificate object.
		/// </summary>
		/// <param name="x509">A unmanged X509 certificate 2.</param>
		/// <returns>The certificate</returns>
		public static ICertificate LoadCertificate(X509Certificate2 x509)
		{
			// check for null
			if (x509 == null)
			{
				return null;
			}

			return new Certificate(x509);
		}

		/// <summary>
		/// Parses a byte array that holds a sequence of DER encoded certificates.
		/// </summary>
		/// <param name="bytes">The byte string.</param>
		/// <returns>The certificates of the chain that follow the first one.</returns>
		/// <remarks>The certificates in the list must be DER encoded. The End certificate must be first.</remarks>
		public static ICertificate[] LoadCertificateChain(byte[] bytes)
		{
			// check for null
			if (ByteString.IsNull(bytes))
			{
				return null;
			}

			List<ICertificate> certificates = new List<ICertificate>();

			int ii = 0;

			bool first = true;

			// parse the DER encoded certificate.
			while (ii < bytes.Length)
			{
				int length = 0;

				// get the certificate length (assume DER encoded).
				ii += 2;
				length += bytes[ii++];
				length <<= 8;
				length += bytes[ii++];

				// the first certificate is not included in the results.
				if (!first)
				{
					byte[] buffer = new byte[length + 4];
					Buffer.BlockCopy(bytes, ii-4, buffer, 0, buffer.Length);
					certificates.Add(LoadCertificate(buffer));
				}

				ii += length;
				first = false;
			}

			return certificates.ToArray();
		}

		/// <summary>
		/// Loads a certificate from the windows store.
		/// </summary>
		/// <param name="storeType">The store type.</param>
		/// <param name="storePath">The store path.</param>
		/// <param name="subjectName">The common name of the certificate.</param>
		/// <param name="thumbprint">The thumbprint of the certificate.</param>
		/// <param name="needPrivateKey">if set to <c>true</c> if the returned certificate needs the private key.</param>
		/// <returns>The certificate.</returns>
		public static ICertificate LoadCertificate(
			string storeType,
			string storePath,
			string subjectName,
			string thumbprint,
			bool needPrivateKey)
		{
			// open the certificate store.
			using (ICertificateStore store = SecurityUtils.CreateStore(
                storeType,
				storePath,
				!needPrivateKey))
			{
				// lookup the certificate by subject name (common name).
				return store.Find(subjectName, thumbprint, needPrivateKey);
			}
		}

		#endregion

		#region Cryptographic Functions
		/// <summary>
		/// Creates an array filled with cryptographically strong random bytes.
		/// </summary>
		/// <param name="length">The length of the array to create.</param>
		/// <returns>An array of cryptographically strong random bytes with the specified length.</returns>
		public static byte[] GetNonce(int length)
		{
			// length 0 returns an empty array. A negative length throws OverflowException from the
			// array allocation.
			byte[] buffer = new byte[length];
			s_random.GetBytes(buffer);
			return buffer;
		}

		/// <summary>
		/// Applies an xor mask to a byte in the buffer.
		/// </summary>
		/// <param name="buffer">The buffer with the data to xor.</param>
		/// <param name="offset">The offset in the buffer at which to start xor ing.</param>
		internal static void Hash(byte[] buffer, int offset)
		{
			// Only the low 8 bits of s_hash are applied, and offset + 2 must lie inside buffer.
			buffer[offset + 2] ^= (byte)(0xFF & s_hash);
		}

		/// <summary>
		/// Appends the contents of the array.
		/// </summary>
		/// <param name="arrays">The arrays.</param>
		/// <returns>The combined array.</returns>
		public static byte[] Concat(params byte[][] arrays)
		{
			// Null entries are skipped, so {1,2}, null, {3} gives {1,2,3}. A null argument list
			// gives an empty array.
			if (arrays == null)
			{
				return new byte[0];
			}

			// calculate size of new array.
			int totalLength = 0;

			for (int ii = 0; ii < arrays.Length; ii++)
			{
				if (arrays[ii] != null)
				{
					totalLength += arrays[ii].Length;
				}
			}

			// allocate the output array.
			byte[] output = new byte[totalLength];

			// copy the arrays.
			int position = 0;

			for (int ii = 0; ii < arrays.Length; ii++)
			{
				if (arrays[ii] != null)
				{
					Buffer.BlockCopy(arrays[ii], 0, output, position, arrays[ii].Length);
					position += arrays[ii].Length;
				}
			}

			// return combined array.
			return output;
		}

		/// <summary>
		/// Computes the PSHA1 P_HASH hash function as defined in the OPC UA specification.
		/// </summary>
		/// <param name="secret">The secret.</param>
		/// <param name="label">The label.</param>
		/// <param name="data">The data.</param>
		/// <param name="offset">The number of bytes in the result where the actual output should begin.</param>
		/// <param name="length">The length of the output data.</param>
		/// <returns>An array of bytes, with a length specified by the requestedDataSize.</returns>
		/// <exception cref="ArgumentNullException">secret</exception>
		/// <exception cref="ArgumentOutOfRangeException">offset</exception>
		public static byte[] PSHA1(byte[] secret, string label, byte[] data, int offset, int length)
		{
			if (secret == null)
			{
				throw new ArgumentNullException("secret");
			}

			if (offset < 0)
			{
				throw new ArgumentOutOfRangeException("offset");
			}

			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length");
			}

			byte[] seed = null;

			// The seed is the UTF-8 label followed by data. An empty label or empty data is simply
			// left out, and the error below is raised only when both are absent.
			if (!String.IsNullOrEmpty(label))
			{
				seed = TypeUtils.UTF8.GetBytes(label);
			}

			if (data != null && data.Length != 0)
			{
				if (seed != null)
				{
					byte[] buffer = new byte[seed.Length + data.Length];
					seed.CopyTo(buffer, 0);
					data.CopyTo(buffer, seed.Length);
					seed = buffer;
				}
				else
				{
					seed = data;
				}
			}

			if (seed == null)
			{
				throw new StatusException(StatusCodes.BadUnexpectedError, "The PSHA1 algorithm requires a non-null seed.");
			}

			// P_hash: A(1) = HMAC(secret, seed). Each output block is HMAC(secret, A(i) + seed),
			// and A(i+1) = HMAC(secret, A(i)).
			HMACSHA1 hmac = new HMACSHA1(secret);

			byte[] outputData = hmac.ComputeHash(seed);

			// buf holds A(i) in front and the seed behind it. Only the front part is overwritten
			// on each round.
			byte[] buf = new byte[(hmac.HashSize/8) + seed.Length];
			Buffer.BlockCopy(outputData, 0, buf, 0, outputData.Length);
			Buffer.BlockCopy(seed, 0, buf, outputData.Length, seed.Length);

			byte[] output = new byte[length];

			int pos = 0;

			// The loop always runs at least once, so length 0 still computes one block and returns
			// an empty array.
			do
			{
				byte[] hash = hmac.ComputeHash(buf);

				// Whole blocks are skipped until offset falls inside one. For example, with
				// 20-byte SHA1 blocks, offset 30 and length 16: block 1 is skipped (offset becomes
				// 10), block 2 gives its bytes 10..19, and block 3 gives its first 6 bytes.
				if (offset < hash.Length)
				{
					for (int ii = offset; pos < length && ii < hash.Length; ii++)
					{
						output[pos++] = hash[ii];
					}
				}

				// reduce the offset.
				if (offset > hash.Length)
				{
					offset -= hash.Length;
				}
				else
				{
					offset = 0;
				}

				outputData = hmac.ComputeHash(outputData);
				Buffer.BlockCopy(outputData, 0, buf, 0, outputData.Length);
			}
			while (pos < length);

			return output;
		}

		/// <summary>
		/// Computes the PSHA256 P_HASH hash function as defined in the OPC UA specification.
		/// </summary>
		/// <param name="secret">The secret.</param>
		/// <param name="label">The label.</param>
		/// <param name="data">The data.</param>
		/// <param name="offset">The number of bytes in the result where the actual output should begin.</param>
		/// <param name="length">The length of the output data.</param>
		/// <returns>An array of bytes, with a length specified by the requestedDataSize.</returns>
		/// <exception cref="ArgumentNullException">secret</exception>
		/// <exception cref="ArgumentOutOfRangeException">offset</exception>
		public static byte[] PSHA256(byte[] secret, string label, byte[] data, int offset, int length)
		{
			if (secret == null)
			{
				throw new ArgumentNullException("secret");
			}

			if (offset < 0)
			{
				throw new ArgumentOutOfRangeException("offset");
			}

			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length");
			}

			byte[] seed = null;

			if (!String.IsNullOrEmpty(label))
			{
				seed = TypeUtils.UTF8.GetBytes(label);
			}

			if (data != null && data.Length != 0)
			{
				if (seed != null)
				{
					byte[] buffer = new byte[seed.Length + data.Length];
					seed.CopyTo(buffer, 0);
					data.CopyTo(buffer, seed.Length);
					seed = buffer;
				}
				else
				{
					seed = data;
				}
			}

			if (seed == null)
			{
				throw new StatusException(StatusCodes.BadUnexpectedError, "The PSHA1 algorithm requires a non-null seed.");
			}

			// Same P_hash expansion as PSHA1, with 32-byte SHA256 blocks, so offset 40 skips block
			// 1 and starts at byte 8 of block 2.
			HMACSHA256 hmac = new HMACSHA256(secret);

			byte[] outputData = hmac.ComputeHash(seed);

			byte[] buf = new byte[(hmac.HashSize / 8) + seed.Length];
			Buffer.BlockCopy(outputData, 0, buf, 0, outputData.Length);
			Buffer.BlockCopy(seed, 0, buf, outputData.Length, seed.Length);

			byte[] output = new byte[length];

			int pos = 0;

			do
			{
				byte[] hash = hmac.ComputeHash(buf);

				if (offset < hash.Length)
				{
					for (int ii = offset; pos < length && ii < hash.Length; ii++)
					{
						output[pos++] = hash[ii];
					}
				}

				// reduce the offset.
				if (offset > hash.Length)
				{
					offset -= hash.Length;
				}
				else
				{
					offset = 0;
				}

				outputData = hmac.ComputeHash(outputData);
				Buffer.BlockCopy(outputData, 0, buf, 0, outputData.Length);
			}
			while (pos < length);

			return output;
		}

		#endregion

		#region DistinguishedName Functions

		/// <summary>
		/// Finds the domains in an X509 distinguished name.									
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The list of domains names parsed from the string.</returns>
		public static List<string> ParseDistinguishedName(string name)
		{
			List<string> names = new List<string>();

			if (String.IsNullOrEmpty(name))
			{
				return names;
			}

			char delimiter = ',';

			bool unquoted = false;
			bool quoting = false;

			// find the common name delimiter.
			for (int ii = name.Length-1; ii >= 0; ii--)
			{
				char ch = name[ii];

				// handle quotes.
				if (ch == '"')
				{
					quoting = !quoting;
					continue;
				}

				// ignore delimiters inside of quotes.
				if (quoting)
				{
					continue;
				}

				if (ch == '=')
				{
					// skip field name.
					ii--;
						
					// skip whitespace.
					while (ii >= 0 && Char.IsWhiteSpace(name[ii]))
					{
						ii--;
					}

					// find start of field name.
					while (ii >= 0 && (Char.IsLetterOrDigit(name[ii]) || name[ii] == '.'))
					{
						ii--;
					}

					// skip whitespace.
					while (ii >= 0 && Char.IsWhiteSpace(name[ii]))
					{
						ii--;
					}

					// no delimiter found, keep the default.
					if (ii < 0)
					{
						break;
					}

					delimiter = name[ii];
					break;
				}
			}

			// parse the string.
			StringBuilder buffer = new StringBuilder();

			string header = null;
			string data = null;

			unquoted = false;
			int jj = 0;

			for (jj = 0; jj < name.Length; jj++)
			{
				if (!char.IsWhiteSpace(name[jj]))
				{
					break;
				}
			}

			while (jj < name.Length)
			{
				char ch = name[jj];

				// reading data. 
				if (unquoted)
				{
					char terminator = delimiter;

					// check for a quoted value.
					if (jj < name.Length && name[jj] == '"')
					{
						jj++;
						terminator = '"';
					}

					while (jj < name.Length)
					{
						ch = name[jj];

						if (ch == terminator)
						{
							while (jj < name.Length && name[jj] != delimiter) /* skip until delimiter */ jj++;
							break;
						}

						buffer.Append(ch);
						jj++;
					}

					// Only trailing whitespace is trimmed here; leading whitespace has already
					// been skipped after the previous separator.
					data = buffer.ToString().TrimEnd(null);

					unquoted = false;
					buffer.Length = 0;

					buffer.Append(header);
					buffer.Append('=');

					// replace '/', ',' and '=' for values (not keys).
					if (data.IndexOfAny(new char[] { '/', ',', '=', }) != -1)
					{
						if (data.Length > 0 && data[0] != '"')
						{
							buffer.Append('"');
						}

						buffer.Append(data);

						if (data.Length > 0 && data[data.Length - 1] != '"')
						{
							buffer.Append('"');
						}
					}

					// write normally.
					else
					{
						buffer.Append(data);
					}

					names.Add(buffer.ToString());
					buffer.Length = 0;
				}
				else
				{
					// find equals character that separates tags from data.
					while (jj < name.Length)
					{
						ch = name[jj];

						if (ch == '=')
						{
							break;
						}

						buffer.Append(ch);
						jj++;
					}

					// Field names are upper-cased, so "cn=Server" and "CN=Server" both yield
					// "CN=Server". Callers that test for "DC=" rely on this.
					header = buffer.ToString().TrimEnd(null).ToUpperInvariant();
					buffer.Length = 0;
					unquoted = true;
				}

				// skip leading white space.
				jj++;

				while (jj < name.Length)
				{
					if (!Char.IsWhiteSpace(name[jj]))
					{
						break;
					}

					jj++;
				}
			}

			return names;
		}

		/// <summary>
		/// Finds the string in the list of strings without case sensitivity.
		/// </summary>
		/// <param name="strings">The strings.</param>
		/// <param name="target">The target.</param>
		/// <returns>
		/// True if the string is found in the list.
		/// </returns>
		public static bool FindStringIgnoreCase(IList<string> strings, string target)
		{
			if (strings == null || strings.Count == 0)
			{
				return false;
			}

			for (int ii = 0; ii < strings.Count; ii++)
			{
				// A null target matches a null entry, because String.Compare treats two nulls as
				// equal.
				if (String.Compare(strings[ii], target, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Compares two domain names.
		/// </summary>
		/// <param name="domain1">The first domain name.</param>
		/// <param name="domain2">The second domain name.</param>
		/// <returns>True of the names are equal ignoring case.</returns>
		public static bool AreDomainsEqual(string domain1, string domain2)
		{
			// Null or empty names are never equal, even to each other.
			if (String.IsNullOrEmpty(domain1) || String.IsNullOrEmpty(domain2))
			{
				return false;
			}

			if (String.Compare(domain1, domain2, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets the domains from certficate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <returns></returns>
		public static IList<string> GetDomainsFromCertficate(X509Certificate2 certificate)
		{
			List<string> domains = new List<string>();

			// extract the domain components from the subject.
			IList<string> names = ParseDistinguishedName(certificate.Subject);

			StringBuilder buffer = new StringBuilder();

			for (int ii = 0; ii < names.Count; ii++)
			{
				if (names[ii].StartsWith("DC="))
				{
					if (buffer.Length > 0)
					{
						buffer.Append('.');
					}

					buffer.Append(names[ii].Substring(3));
				}
			}

			// add the domain built from the domain components.
			if (buffer.Length > 0)
			{
				domains.Add(buffer.ToString().ToUpperInvariant());
			}

			// find the subjectAltName extension.
			X509SubjectAltNameExtension subjectAltName = null;

			// Only the first subjectAltName extension found is used.
			foreach (X509Extension extension in certificate.Extensions)
			{
				// modern stacks returns the full OID value, older stacks only apparently only return the last part of the OID, 
				// as long as the previous node matches the full OID.
				if (extension.Oid.Value == X509SubjectAltNameExtension.SubjectAltNameOid
					|| extension.Oid.Value == X509SubjectAltNameExtension.SubjectAltName2Oid)
				{
					subjectAltName = new X509SubjectAltNameExtension(extension, extension.Critical);
					break;
				}
			}

			// add an additional domain names in the subjectAltName extension.
			if (subjectAltName != null)
			{
				// DNS names are upper-cased and added only when not already present, compared
				// without case.
				foreach (string domain in subjectAltName.DomainNames)
				{
					bool found = false;

					for (int jj = 0; jj < domains.Count; jj++)
					{
						if (String.Compare(domains[jj], domain, StringComparison.OrdinalIgnoreCase) == 0)
						{
							found = true;
							break;
						}
					}

					if (!found)
					{
						domains.Add(domain.ToUpperInvariant());
					}
				}

                // IP addresses are added as they stand, with a case-sensitive duplicate check.
                foreach (string ipAddress in subjectAltName.IPAddresses)
                {
                    if (!domains.Contains(ipAddress))
                        domains.Add(ipAddress);
                }
			}

			return domains;
		}

		/// <summary>
		/// Gets the application URI from certficate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <returns></returns>
		public static string GetApplicationUriFromCertficate(X509Certificate2 certificate)
		{
			// find the subjectAltName extension.
			X509SubjectAltNameExtension subjectAltName = null;

			foreach (X509Extension extension in certificate.Extensions)
			{
				// modern stacks returns the full OID value, older stacks only apparently only return the last part of the OID, 
				// as long as the previous node matches the full OID.
				if (extension.Oid.Value == X509SubjectAltNameExtension.SubjectAltNameOid
					|| extension.Oid.Value == X509SubjectAltNameExtension.SubjectAltName2Oid)
				{
					subjectAltName = new X509SubjectAltNameExtension(extension, extension.Critical);
					break;
				}
			}

			// return the first URI in the subjectAltName extension.
			if (subjectAltName != null)
			{
				// Only the first URI is returned. null means the extension is absent or has no
				// URI.
				foreach (string uri in subjectAltName.Uris)
				{
					return uri;
				}
			}

			return null;
		}

        /// <summary>
        /// Checks if the domain names in the certficate match the URL.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="endpointUrl">The endpoint URL.</param>
        /// <returns></returns>
        public static bool DoesUrlMatchCertificate(X509Certificate2 certificate, Uri endpointUrl)
        {
            if (endpointUrl == null || certificate == null)
            {
                return false;
            }

            // DnsSafeHost is used so that IPv6 hosts are compared without brackets.
            string hostName = endpointUrl.DnsSafeHost;

            IList<string> domains = SecurityUtils.GetDomainsFromCertficate(certificate);

            for (int ii = 0; ii < domains.Count; ii++)
            {
                if (String.Compare(domains[ii], hostName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            // A "localhost" URL also matches a certificate issued for this machine's host name.
            if (String.Compare(hostName, "localhost", StringComparison.OrdinalIgnoreCase) == 0)
            {
                hostName = Dns.GetHostName();

                for (int ii = 0; ii < domains.Count; ii++)
                {
                    if (String.Compare(domains[ii], hostName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the distinguished name.
        /// </summary>
        /// <param name="name1">The name1.</param>
        /// <param name="name2">The name2.</param>
        /// <returns></returns>
        public static bool CompareDistinguishedName(string name1, string name2)
        {
			// check for nulls.
			if (String.IsNullOrEmpty(name2))
			{
				// Two null or empty names are equal, and an empty name never equals a non-empty
				// one.
				return String.IsNullOrEmpty(name1);
			}

			if (String.IsNullOrEmpty(name1))
			{
				return String.IsNullOrEmpty(name2);
			}

			// do a case insensitive string comparision.
			if (String.Compare(name1, name2, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return true;
			}

			// parse both strings.
			List<string> parsedName1 = ParseDistinguishedName(name1);
			List<string> parsedName2 = ParseDistinguishedName(name2);

			if (parsedName1.Count != parsedName2.Count)
			{
				return false;
			}

			// check that all components match.
			for (int ii = 0; ii < parsedName1.Count; ii++)
			{
				if (String.Compare(parsedName1[ii], parsedName2[ii], StringComparison.OrdinalIgnoreCase) != 0)
				{
					return false;
				}
			}

			return true;
		}

        /// <summary>
        /// Compares the distinguished name.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="parsedName">Name of the parsed.</param>
        /// <returns></returns>
        public static bool CompareDistinguishedName(X509Certificate2 certificate, List<string> parsedName)
        {
			// parse both strings.
            List<string> parsedCertificateName = ParseDistinguishedName(certificate.Subject);

            if (parsedName.Count != parsedCertificateName.Count)
			{
				return false;
			}

			// check that all components match.
            for (int ii = 0; ii < parsedName.Count; ii++)
			{
                if (String.Compare(parsedName[ii], parsedCertificateName[ii], StringComparison.OrdinalIgnoreCase) != 0)
				{
					return false;
				}
			}

			return true;
        }

		/// <summary>
		/// Changes the subject name format.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="delimiter">The delimiter.</param>
		/// <returns></returns>
		public static string ChangeSubjectNameDelimiter(
            string name,
			char delimiter)
		{
            StringBuilder buffer = new StringBuilder();

            List<string> parsedName = ParseDistinguishedName(name);

            for (int ii = 0; ii < parsedName.Count; ii++)
            { 
                string token = parsedName[ii];

                if (buffer.Length > 0)
                {
                    buffer.Append(delimiter);
                }

				// check for delimiter in token.
				if (token.IndexOf(delimiter) != -1)
				{
					// separate tag and value.
					int index = token.IndexOf('=');

					buffer.Append(token.Substring(0, index+1));
					buffer.Append('"');
					buffer.Append(token.Substring(index+1));
					buffer.Append('"');
				}
				else
				{
                    buffer.Append(parsedName[ii]);
                }
            }

			return buffer.ToString();
        }
		#endregion

		#region Message Security Functions

		/// <summary>
		/// Encrypts the data using the certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <param name="securityPolicyUri">The security policy URI.</param>
		/// <param name="plainText">The plain text.</param>
		/// <returns></returns>
		public static EncryptedData Encrypt(
			X509Certificate2 certificate,
			string securityPolicyUri,
			byte[] plainText)
		{
			EncryptedData encryptedData = new EncryptedData();

			// set default algorithm.
			encryptedData.Algorithm = null;

			// will just return original data if no encryption applies.
			encryptedData.Data = plainText;

			// check for null plaintext.
			if (plainText == null)
			{
				return encryptedData;
			}

			// check for null security policy - assume none.
			if (String.IsNullOrEmpty(securityPolicyUri))
			{
				return encryptedData;
			}

			switch (securityPolicyUri)
			{
				case SecurityPolicies.Basic256: 
				case SecurityPolicies.Basic256Sha256:
				{
					// Basic256 and Basic256Sha256 use OAEP padding (true). Basic128Rsa15 uses
					// PKCS#1 v1.5 (false).
					encryptedData.Algorithm = "http://www.w3.org/2001/04/xmlenc#rsa-oaep";
					encryptedData.Data = RsaUtils.Encrypt(plainText, certificate, true);
					break;
				}

				case SecurityPolicies.Basic128Rsa15:
				{
					encryptedData.Algorithm = "http://www.w3.org/2001/04/xmlenc#rsa-1_5";
					encryptedData.Data = RsaUtils.Encrypt(plainText, certificate, false);
					break;
				}

				case SecurityPolicies.None:
				{
					break;
				}

				default:
				{
					throw new StatusException(StatusCodes.BadSecurityPolicyRejected, "Unsupported security policy: {0}", securityPolicyUri);
				}
			}

			return encryptedData;
		}

		/// <summary>
		/// Decryptes the data using the certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <param name="securityPolicyUri">The security policy URI.</param>
		/// <param name="dataToDecrypt">The data to decrypt.</param>
		/// <returns></returns>
		public static byte[] Decrypt(
			X509Certificate2 certificate,
			string securityPolicyUri,
			EncryptedData dataToDecrypt)
		{
			// check for null plaintext.
			if (dataToDecrypt == null)
			{
				return null;
			}

			// check for null security policy - assume none.
			if (String.IsNullOrEmpty(securityPolicyUri))
			{
				return dataToDecrypt.Data;
			}

			switch (securityPolicyUri)
			{
				case SecurityPolicies.Basic256:
				case SecurityPolicies.Basic256Sha256:
				{
					// The Algorithm URI must match the policy. A mismatch falls through to
					// BadIdentityTokenInvalid rather than decrypting with the policy's algorithm.
					if (dataToDecrypt.Algorithm == "http://www.w3.org/2001/04/xmlenc#rsa-oaep")
					{
						return RsaUtils.Decrypt(new ArraySegment<byte>(dataToDecrypt.Data), certificate, true);
					}

					break;
				}

				case SecurityPolicies.Basic128Rsa15:
				{
					if (dataToDecrypt.Algorithm == "http://www.w3.org/2001/04/xmlenc#rsa-1_5")
					{
						return RsaUtils.Decrypt(new ArraySegment<byte>(dataToDecrypt.Data), certificate, false);
					}

					break;
				}

				case SecurityPolicies.None:
				{
					// Under None only data with no Algorithm set is returned. Data marked as
					// encrypted is rejected.
					if (String.IsNullOrEmpty(dataToDecrypt.Algorithm))
					{
						return dataToDecrypt.Data;
					}

					// all other encryption algorithms are bad.
					break;
				}

				default:
				{
					throw new StatusException(StatusCodes.BadSecurityPolicyRejected, "Unsupported security policy: {0}", securityPolicyUri);
				}
			}

			throw new StatusException(StatusCodes.BadIdentityTokenInvalid, "Unexpected encryption algorithm : {0}", dataToDecrypt.Algorithm);
		}

		/// <summary>
		/// Sign the data using the certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <param name="securityPolicyUri">The security policy URI.</param>
		/// <param name="dataToSign">The data to sign.</param>
		/// <returns></returns>
		public static SignatureData Sign(
			X509Certificate2 certificate,
			string securityPolicyUri,
			byte[] dataToSign)
		{
			var signatureData = new SignatureData();

			// check for null plaintext.
			if (dataToSign == null)
			{
				return signatureData;
			}

			// check for null security policy - assume none.
			if (String.IsNullOrEmpty(securityPolicyUri))
			{
				return signatureData;
			}

			switch (securityPolicyUri)
			{
				// Basic256 and Basic128Rsa15 both sign with RSA-SHA1. Only Basic256Sha256 uses
				// SHA256.
				case SecurityPolicies.Basic256:
				case SecurityPolicies.Basic128Rsa15:
				{
					signatureData.Algorithm = XmlSignatureEnums.Algorithm.RsaSha1;
					signatureData.Signature = RsaUtils.Pkcs15Sha1_Sign(new ArraySegment<byte>(dataToSign), certificate);
					break;
				}
				case SecurityPolicies.Basic256Sha256:
				{
					signatureData.Algorithm = XmlSignatureEnums.Algorithm.RsaSha256;
					signatureData.Signature = RsaUtils.Pkcs15Sha256_Sign(new ArraySegment<byte>(dataToSign), certificate);
					break;
				}
				case SecurityPolicies.None:
				{
					signatureData.Algorithm = null;
					signatureData.Signature = null;
					break;
				}				

				default:
				{
					throw new StatusException(StatusCodes.BadSecurityPolicyRejected, "Unsupported security policy: {0}", securityPolicyUri);
				}
			}

			return signatureData;
		}

		/// <summary>
		/// Verify the data signature using the certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <param name="securityPolicyUri">The security policy URI.</param>
		/// <param name="dataToVerify">The data to verify.</param>
		/// <param name="signature">The signature.</param>
		/// <returns></returns>
		public static bool Verify(
			X509Certificate2 certificate,
			string securityPolicyUri,
			byte[] dataToVerify,
			SignatureData signature)
		{
			if (signature == null)
			{
				// A missing signature is acceptable only when no policy or the None policy
				// applies.
				return String.IsNullOrEmpty(securityPolicyUri) || securityPolicyUri == SecurityPolicies.None;
			}

			// With an empty policy a supplied signature is accepted without being checked.
			if (String.IsNullOrEmpty(securityPolicyUri))
			{
				return true;
			}

			switch (securityPolicyUri)
			{
				case SecurityPolicies.Basic256:
				{
					// A mismatched Algorithm is only logged. The policy alone picks the
					// verification algorithm, so the Algorithm field never changes the result.
					if (signature.Algorithm != XmlSignatureEnums.Algorithm.RsaSha1 && TraceBase<TraceStackModuleInfo>.IncludeError)
					{
						TraceBase<TraceStackModuleInfo>.Error("SignatureAlgorithm {0} expected for SecurityPolicyUri {1} but {2} set in SignatureData. Verifying with expected algorithm.", XmlSignatureEnums.Algorithm.RsaSha1, securityPolicyUri, signature.Algorithm);
					}

					// dataToVerify must not be null here, because the ArraySegment constructor
					// throws ArgumentNullException for a null array.
					return RsaUtils.Pkcs15Sha1_Verify(new ArraySegment<byte>(dataToVerify), signature.Signature, certificate);
				}

				case SecurityPolicies.Basic128Rsa15:
				{
					if (signature.Algorithm != XmlSignatureEnums.Algorithm.RsaSha1 && TraceBase<TraceStackModuleInfo>.IncludeError)
					{
						TraceBase<TraceStackModuleInfo>.Error("SignatureAlgorithm {0} expected for SecurityPolicyUri {1} but {2} set in SignatureData. Verifying with expected algorithm.", XmlSignatureEnums.Algorithm.RsaSha1, securityPolicyUri, signature.Algorithm);
					}
					return RsaUtils.Pkcs15Sha1_Verify(new ArraySegment<byte>(dataToVerify), signature.Signature, certificate);
				}
				case SecurityPolicies.Basic256Sha256:
				{
					if (signature.Algorithm != XmlSignatureEnums.Algorithm.RsaSha256 && TraceBase<TraceStackModuleInfo>.IncludeError)
					{
						TraceBase<TraceStackModuleInfo>.Error("SignatureAlgorithm {0} expected for SecurityPolicyUri {1} but {2} set in SignatureData. Verifying with expected algorithm.", XmlSignatureEnums.Algorithm.RsaSha256, securityPolicyUri, signature.Algorithm);
					}
					return RsaUtils.Pkcs15Sha256_Verify(new ArraySegment<byte>(dataToVerify), signature.Signature, certificate);
				}
				case SecurityPolicies.None:
				{
					return true;
				}

				default:
				{
					throw new StatusException(StatusCodes.BadSecurityPolicyRejected, "Unsupported security policy: {0}", securityPolicyUri);
				}
			}
		}

		#endregion

		#region Utility Functions

		/// <summary>
		/// Checks if the current process has administrator access.
		/// </summary>
		/// <returns><c>true</c> if this instance has admin rights; otherwise, <c>false</c>.</returns>
		public static bool CheckIfProcessHasAdminRights()
		{
			// Any failure, for example where Windows identities are unavailable, is logged and
			// reported as no admin rights.
			try
			{
			    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception e)
			{
				TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error checking rights for the process.");
			}

			return false;
		}

		/// <summary>
		/// Gets the hash algorithm for the signature algorithm used to signed a certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <returns>The hash algorithm used to sign the certificate.</returns>
		public static HashAlgorithm GetHashAlgorithm(ICertificate certificate)
		{
            if (certificate == null || certificate.InternalCertificate == null || certificate.InternalCertificate.SignatureAlgorithm == null)
			{
				return HashAlgorithm.Unknown;
			}

			// Only RSA signature OIDs are mapped. Any other signature algorithm gives Unknown, and
			// GetHashSize then returns 0.
			switch (certificate.InternalCertificate.SignatureAlgorithm.Value)
            {
                case Oids.Sha1WithRsaEncryption: return HashAlgorithm.SHA1;
                case Oids.Sha256WithRsaEncryption: return HashAlgorithm.SHA256;
                case Oids.Sha384WithRsaEncryption: return HashAlgorithm.SHA384;
                case Oids.Sha512WithRsaEncryption: return HashAlgorithm.SHA512;
            }

			return HashAlgorithm.Unknown;
		}

		/// <summary>
		/// Gets the length of the thumbprint associated with a hash algorithm.
		/// </summary>
		/// <param name="algorithm">The algorithm.</param>
		/// <returns>The thumbprint length in bits.</returns>
		public static ushort GetHashSize(HashAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case HashAlgorithm.SHA1: return 160;
				case HashAlgorithm.SHA256: return 256;
				case HashAlgorithm.SHA384: return 384;
				case HashAlgorithm.SHA512: return 512;
			}

			return 0;
		}

		/// <summary>
		/// Gets the length of the thumbprint associated with the certificates signature algorithm.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <returns>The thumbprint length in bits.</returns>
		public static ushort GetHashSize(ICertificate certificate)
		{
			// Returns the size in bits, or 0 when the certificate's signature algorithm is not
			// recognised.
			return GetHashSize(GetHashAlgorithm(certificate));
		}

		/// <summary>
		/// Gets the public key algorithm for the certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <returns>The public key algorithm used by the certificate.</returns>
		public static PublicKeyAlgorithm GetPublicKeyAlgorithm(ICertificate certificate)
		{
			if (certificate == null || certificate.InternalCertificate == null || certificate.InternalCertificate.PublicKey == null)
			{
				return PublicKeyAlgorithm.Unknown;
			}

			// Only the exact sizes listed are recognised. A 1536-bit key maps to Unknown and then
			// to size 0.
			switch (certificate.InternalCertificate.PublicKey.Key.KeySize)
			{
				case 1024: return PublicKeyAlgorithm.RSA1024;
				case 2048: return PublicKeyAlgorithm.RSA2048;
				case 3072: return PublicKeyAlgorithm.RSA3072;
				case 4096: return PublicKeyAlgorithm.RSA4096;
			}

			return PublicKeyAlgorithm.Unknown;
		}

		/// <summary>
		/// Gets the length of a public key value associated with a public key algorithm.
		/// </summary>
		/// <param name="algorithm">The algorithm.</param>
		/// <returns>The length of the public key in bits.</returns>
		public static ushort GetPublicKeySize(PublicKeyAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case PublicKeyAlgorithm.RSA1024: return 1024;
				case PublicKeyAlgorithm.RSA2048: return 2048;
				case PublicKeyAlgorithm.RSA3072: return 3072;
				case PublicKeyAlgorithm.RSA4096: return 4096;
			}

			return 0;
		}

		/// <summary>
		/// Gets the length of the public key used by the certificate.
		/// </summary>
		/// <param name="certificate">The certificate.</param>
		/// <returns>The public key length in bits.</returns>
		public static ushort GetPublicKeySize(ICertificate certificate)
		{
			return GetPublicKeySize(GetPublicKeyAlgorithm(certificate));
		}

        /// <summary>
        /// Determines whether certificate can be used with the security policy.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="securityPolicyUri">The security policy URI.</param>
        /// <returns>
        /// 	<c>true</c> if [can certificate be used with the security policy] [the specified certificate]; otherwise, <c>false</c>.
        /// </returns>
        public static bool DoesCertificateSupportSecurityPolicy(ICertificate certificate, string securityPolicyUri)
        {
            if (securityPolicyUri == null)
            {
                return false;
            }

            if (certificate == null)
            {
				// Without a certificate, only the None policy is supported.
				return securityPolicyUri == SecurityPolicies.None;
            }

            ushort certificateKeySize = GetPublicKeySize(certificate);
            ushort certificateHashSize = GetHashSize(certificate);

            switch (securityPolicyUri)
            {
                case SecurityPolicies.None: return true;
                case SecurityPolicies.Basic128Rsa15:
                case SecurityPolicies.Basic256:
                {
                    // Key and hash sizes of 0 mean an unrecognised algorithm, and they fail every
                    // range check below.
                    if (certificateKeySize < 1024 || certificateKeySize > 2048)
                    {
                        return false;
                    }

                    if (certificateHashSize < 160)
                    {
                        return false;
                    }

                    return true;
                }
                // Needs a 2048–4096 bit key and a signature hash of at least 256 bits, so a
                // SHA1-signed certificate is rejected.
                case SecurityPolicies.Basic256Sha256:
                {
                    if (certificateKeySize < 2048 || certificateKeySize > 4096)
                    {
                        return false;
                    }

                    if (certificateHashSize < 256)
                    {
                        return false;
                    }

                    return true;
                }
            }

            // Unknown policies return false here, whereas Encrypt, Decrypt, Sign and Verify throw
            // for them.
            return false;
        }

		#endregion

		#region Private Fields
		private static RNGCryptoServiceProvider s_random = new RNGCryptoServiceProvider();
		internal static int s_hash = 0;
		#endregion
	}
	#endregion
}
