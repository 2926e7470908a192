/*
 * Drives an external certificate generator executable through a command file, covering certificate
 * creation, revocation, key conversion, key replacement, signing and signing requests. Each public
 * operation does the same round trip. It locates the executable with GetCertificateGeneratorPath
 * and gets a temp file from GetTempFile that only the current user can access. It writes one
 * "-option value" line per setting, masks secrets if it traces the file, runs the process with
 * "-f" and waits for it to exit. It then reads the same file back for -error, -thumbprint or
 * payload lines and deletes the file in a finally block. The two creation methods first pass the
 * caller's settings through SetSuitableDefaults, which changes them in place. The static path
 * properties are shared by every call.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

using NormeTra.UaBase;

namespace NormeTra.UaBase
{
	/// <summary>
	/// Creates a X509 v3 certificate.
	/// </summary>
	public static class CertificateFactory
	{
		#region Public Properties
		/// <summary>
		/// Gets or sets the certificate generator path.
		/// </summary>
		/// <value>The certificate generator path.</value>
		public static string CertificateGeneratorPath
		{
			// Read by GetCertificateGeneratorPath as a directory, not a file: the executable name
			// is appended to it. When it is null or empty, the directory of the executing assembly
			// is used instead.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the folder to use for temporary files.
		/// </summary>
		/// <value>The temporary file folder.</value>
		public static string TempFileFolder
		{
			// Read only by GetTempFile. When set, it is joined to a random file name with a
			// backslash, so the folder must already exist for File.Create to succeed.
			get;
			set;
		}
		#endregion



		#region Private Methods
		/// <summary>
		/// Gets the name for a temporary file that only the current user has access to.
		/// </summary>
		/// <returns>
		/// The fully qualified path to the temporary file.
		/// </returns>
		private static string GetTempFile()
		{
			// Picks a file path, creates the file empty, then replaces its access list with one
			// FullControl rule for the current Windows user. The command files written later can
			// hold passwords and key bytes.
			string filePath = null;

			if (String.IsNullOrEmpty(TempFileFolder))
			{
				// Path.GetTempFileName already creates a zero-byte file in the user temp folder;
				// the File.Create below reopens and truncates it.
				filePath = Path.GetTempFileName();
			}
			else
			{
				// use the random file name to create a file in the temp directory
				filePath = TempFileFolder + @"\" + Path.GetRandomFileName();
			}

			// On any failure while creating the file or changing its access list, the file is
			// deleted and the exception rethrown. A caller therefore never gets a path whose
			// permissions were left unrestricted.
			try
			{
				//create the temporary file 
				using (File.Create(filePath))
				{ };

				// change permissions so that only the current user can view the file.
				FileSecurity fsecurity = File.GetAccessControl(filePath);
				// The first argument blocks rules inherited from the parent folder; the false
				// second argument drops them rather than copying them in as explicit rules.
				// Without this, folder-level grants would still apply to the file.
				fsecurity.SetAccessRuleProtection(true, false);

				// Remove all other access rules
				AuthorizationRuleCollection acl = fsecurity.GetAccessRules(true, true, typeof(NTAccount));
				// GetAccessRules(true, true, ...) returns both explicit and inherited rules. Each
				// one is removed, so the list is empty before the single allow rule is added.
				foreach (FileSystemAccessRule ace in acl)
				{
					fsecurity.RemoveAccessRule(ace);
				}

				// Only grant access to current user
				FileSystemAccessRule rule = new FileSystemAccessRule(
					WindowsIdentity.GetCurrent().Name,
					FileSystemRights.FullControl,
					AccessControlType.Allow
					);

				// This rule is added only after the removals, so it is the only entry written back
				// by SetAccessControl.
				fsecurity.AddAccessRule(rule);

				// set modified security
				File.SetAccessControl(filePath, fsecurity);
			}
			catch
			{
				File.Delete(filePath);
				throw;
			}

			// The returned file exists and is empty; callers overwrite it with a command and
			// delete it in their own finally blocks.
			return filePath;
		}
		#endregion

		#region Public Static Methods
		/// <summary>
		/// Creates the certificate for an application instance.
		/// </summary>
		public static ICertificate CreateCertificate(
			string     storeType,
			string     storePath,
			CreateCertificateSettings  settings
			)
		{
			// The entry trace here pairs with the exit trace in the outer finally, so the exit
			// line is written even when an exception leaves the method.
			if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
			{
				TraceBase<TraceStackModuleInfo>.InterfaceCall("=> CertificateFactory.CreateCertificate");
			}

			// Stays null for a directory store. For a Windows store it holds the Windows store
			// path, and its being non-null also tells the outer finally to delete the staging
			// folder now held in storePath.
			string temporaryDirectory = null;

			try
			{
				#region Check Arguments
				// With no store type given, it is inferred from the path. A path recognised by
				// IsWindowStorePath selects the Windows type; anything else, including an empty
				// path, selects Directory.
				if (String.IsNullOrEmpty(storeType))
				{
					storeType = (SecurityUtils.IsWindowStorePath(storePath)) ? CertificateStoreType.Windows : CertificateStoreType.Directory;
				}

				// String != compares by value here, so only exact matches of the two constants
				// pass; any other type string is rejected before any file is touched.
				if (storeType != CertificateStoreType.Directory && storeType != CertificateStoreType.Windows)
				{
					throw new NotSupportedException("The certificate store type is not valid.");
				}

				// The generator writes only to a folder. For a Windows store the certificate is
				// therefore generated into a staging folder, then copied into the Windows store
				// after the process finishes.
				if (storeType == CertificateStoreType.Windows)
				{
					temporaryDirectory = storePath;
					// GetTempPath ends with a separator, so appending a random name gives a new
					// child folder under the user temp folder that no other call shares.
					storePath = Path.GetTempPath() + Path.GetRandomFileName();

					if (String.IsNullOrEmpty(temporaryDirectory))
					{
						// An empty Windows store path falls back to the local machine personal
						// store before the path check below.
						temporaryDirectory = @"LocalMachine\My";
					}

					if (!SecurityUtils.IsWindowStorePath(temporaryDirectory))
					{
						throw new NotSupportedException("Only LocalMachine or CurrentUser can be used when creating certificates in a Windows store.");
					}

					// These two checks run only for Windows stores: the generated key is moved
					// with store.Add, so a PEM key file or a password-protected key is rejected up
					// front.
					if (settings.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
					{
						throw new NotSupportedException("PEM keys cannot be saved in a Windows store.");
					}

					if (!String.IsNullOrEmpty(settings.PrivateKeyPassword))
					{
						throw new NotSupportedException("Passwords cannot be set on certificates in a Windows store.");
					}
				}

				if (storeType == CertificateStoreType.Directory)
				{
					// CreateAlways makes the folder if needed, and SuppressExceptions turns a bad
					// path into a null or empty result, which the check below reports as
					// BadConfigurationError.
					string path = FilePathUtils.GetAbsoluteDirectoryPath(storePath, new FilePathSettings { CreateAlways = true, SuppressExceptions = true });

					if (String.IsNullOrEmpty(path))
					{
						throw new StatusException(StatusCodes.BadConfigurationError, "The specified certificate store does not exist. " +
							"StorePath='" + storePath + "'");
					}

					storePath = path;
				}

				// All of these trace lines are written into one data block, so the settings appear
				// together in the log; the block is closed by EndDataBlock.
				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceBlock traceBlock = TraceBase<TraceStackModuleInfo>.StartDataBlock();

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "CreateCertificate {");
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "StorePath={0}", storePath);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "ApplicationName={0}", settings.CommonName);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "SubjectName={0}", settings.SubjectName);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "ApplicationUri={0}", settings.ApplicationUri);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "DomainNames={0}", new Variant((IEnumerable<string>)settings.DomainNames));
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "PublicKeyAlgorithm={0}", settings.KeySize);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "StartTime={0}", settings.StartTime);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "LifetimeInMonths={0}", settings.LifetimeInMonths);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "HashSizeInBits={0}", settings.HashSizeInBits);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "IsCA={0}", settings.IsCA);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "PrivateKeyFormat={0}", settings.PrivateKeyFormat);
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data(traceBlock, "}");
					}

					TraceBase<TraceStackModuleInfo>.EndDataBlock(traceBlock);
				}
				#endregion

				#region Local Variables
				// These steps run before the inner try, so their exceptions reach the caller
				// unwrapped; only the outer finally runs. SetSuitableDefaults changes the caller's
				// settings object, and the delimiter change must follow it because it can fill in
				// SubjectName.
				FileInfo executablePath = GetCertificateGeneratorPath();

				SetSuitableDefaults(settings);

				settings.SubjectName = SecurityUtils.ChangeSubjectNameDelimiter(settings.SubjectName, '/');

				// Allocated after the settings are validated, so a rejected argument leaves no
				// temp file behind; from here on the inner finally deletes it.
				string commandFilePath = GetTempFile();

				// create input file.
				#endregion

				try
				{
					#region Create command file

					// Command format: the first line names the command, each later line is an
					// option and its value separated by a space, and an empty line ends the file.
					// Values are written unquoted.
					using (StreamWriter writer = new StreamWriter(commandFilePath))
					{
						writer.WriteLine("-cmd issue");
						writer.WriteLine("-storePath {0}", storePath);

						if (!String.IsNullOrEmpty(settings.CommonName))
						{
							writer.WriteLine("-applicationName {0}", settings.CommonName);
						}

						if (!String.IsNullOrEmpty(settings.SubjectName))
						{
							writer.WriteLine("-subjectName {0}", settings.SubjectName);
						}

						// The password goes into the file as plain text;
						// TraceCertificateGeneratorfile replaces its value with *** when the file
						// is traced.
						if (!String.IsNullOrEmpty(settings.PrivateKeyPassword))
						{
							writer.WriteLine("-password {0}", settings.PrivateKeyPassword);
						}

						// A CA certificate gets neither an application URI nor domain names, even
						// if the settings carry them.
						if (!settings.IsCA)
						{
							if (!String.IsNullOrEmpty(settings.ApplicationUri))
							{
								writer.WriteLine("-applicationUri {0}", settings.ApplicationUri);
							}

							if (settings.DomainNames != null && settings.DomainNames.Count > 0)
							{
								// Names are joined with commas, skipping the separator while the
								// buffer is still empty: ["a","b"] gives "a,b", while ["", "b"]
								// gives "b".
								StringBuilder buffer = new StringBuilder();

								for (int ii = 0; ii < settings.DomainNames.Count; ii++)
								{
									if (buffer.Length > 0)
									{
										buffer.Append(",");
									}

									buffer.Append(settings.DomainNames[ii]);
								}

								writer.WriteLine("-domainNames {0}", buffer.ToString());
							}
						}

						// KeySize has already been raised to at least 1024 and checked to be a
						// multiple of 1024 by SetSuitableDefaults.
						writer.WriteLine("-keySize {0}", settings.KeySize);

						// Subtracting the ticks of that fixed date turns the value into
						// 100-nanosecond units counted from that date instead of from year one.
						// StartTime equal to that date gives 0, and one second later gives
						// 10000000. DateTime.MinValue means no start time, so no line is written.
						if (settings.StartTime > DateTime.MinValue)
						{
							writer.WriteLine("-startTime {0}", settings.StartTime.Ticks - new DateTime(1601, 1, 1).Ticks);
						}

						writer.WriteLine("-lifetimeInMonths {0}", settings.LifetimeInMonths);
						// Any hash size under 160 bits is replaced: 0 or 128 become 256, while 160
						// or 384 pass through unchanged.
						writer.WriteLine("-hashSize {0}", (settings.HashSizeInBits < 160) ? (ushort)256 : settings.HashSizeInBits);

						if (settings.IsCA)
						{
							writer.WriteLine("-ca true");
						}

						if (settings.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
						{
							writer.WriteLine("-pem true");
						}

						// An issuer object takes precedence. Its certificate and private key bytes
						// are written inline as ByteString text, and IssuerKeyFilePath and
						// IssuerKeyFilePassword are ignored.
						if (settings.Issuer != null)
						{
							writer.WriteLine("-issuerCertificate {0}", new ByteString(settings.Issuer.Certificate.GetRawData()));
							writer.WriteLine("-issuerKeyFilePath {0}", new ByteString(settings.Issuer.PrivateKey));

							if (!String.IsNullOrEmpty(settings.Issuer.PrivateKeyPassword))
							{
								writer.WriteLine("-issuerKeyPassword {0}", settings.Issuer.PrivateKeyPassword);
							}

							if (settings.Issuer.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
							{
								writer.WriteLine("-pemInput true");
							}
						}
						else
						{
							// Without an issuer object, the issuer key is passed as a file path
							// the generator must read itself.
							if (!String.IsNullOrEmpty(settings.IssuerKeyFilePath))
							{
								writer.WriteLine("-issuerKeyFilePath {0}", settings.IssuerKeyFilePath);
							}

							if (!String.IsNullOrEmpty(settings.IssuerKeyFilePassword))
							{
								writer.WriteLine("-issuerKeyPassword {0}", settings.IssuerKeyFilePassword);
							}
						}

						writer.WriteLine("");
						writer.Close();
					}
					#endregion

					// No shell, no redirected streams and no window. The only argument is the
					// quoted command file path, so spaces in the temp path survive, and the
					// working directory is the executable's folder.
					Process process = new Process
					{
						StartInfo =
						{
							UseShellExecute = false,
							RedirectStandardOutput = false,
							RedirectStandardError = false,
							RedirectStandardInput = false,
							CreateNoWindow = true,
							FileName = executablePath.FullName,
							Arguments = "-f \"" + commandFilePath + "\"",
							WorkingDirectory = executablePath.DirectoryName
						}
					};

					// Traced before Start, so the log shows the command as written, with secret
					// values masked.
					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceCertificateGeneratorfile(executablePath, commandFilePath);
					}

					process.Start();
					// Waits with no timeout and never reads the exit code; success or failure is
					// judged only from what the generator leaves in the command file.
					process.WaitForExit();

					#region Read Response
					string line = null;
					string thumbprint = null;

					// The generator's reply is read from the same file that held the command, so a
					// first line still starting with -cmd means the file was left unprocessed.
					StreamReader reader = new StreamReader(commandFilePath);

					try
					{
						// Empty lines are skipped and the first recognised prefix decides: a -cmd
						// or -error line throws, and a -thumbprint line ends the scan, so anything
						// after it is not read. If none appears, thumbprint stays null.
						while ((line = reader.ReadLine()) != null)
						{
							if (!String.IsNullOrEmpty(line))
							{
								// check for failure.
								if (line.StartsWith("-cmd"))
								{
									throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
								}

								// get the thumbprint of the certificate which was created.
								if (line.StartsWith("-thumbprint"))
								{
									// The prefix is cut off and the rest trimmed, so "-thumbprint
									// AB12 " yields "AB12".
									thumbprint = line.Substring("-thumbprint".Length).Trim();
									break;
								}

								// error messages start with '-error'
								if (line.StartsWith("-error"))
								{
									throw new StatusException(StatusCodes.BadUnexpectedError, line);
								}
							}
						}
					}
					finally
					{
						reader.Close();
					}

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceBase<TraceStackModuleInfo>.Data("Thumbprint={0}", thumbprint);
					}
					#endregion

					// The result is always read from the folder store at storePath, which for a
					// Windows store is the staging folder. A PEM key is looked up with false as
					// the second argument; a password-protected key goes through the
					// DirectoryCertificateStore overload that takes the password.
					ICertificate certificate = null;

					using (ICertificateStore store = SecurityUtils.CreateStore(CertificateStoreType.Directory, storePath, false))
					{
						if (settings.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
						{
							certificate = store.Find(thumbprint, false);
						}
						else if (!String.IsNullOrEmpty(settings.PrivateKeyPassword) && store is DirectoryCertificateStore)
						{
							certificate = ((DirectoryCertificateStore)store).Find(null, thumbprint, settings.PrivateKeyPassword);
						}
						else
						{
							certificate = store.Find(thumbprint, true);
						}
					}

					// Only the Windows case reaches here. The certificate is added to the Windows
					// store, then fetched again from a new store instance, so the returned object
					// does not depend on the staging folder the outer finally deletes.
					if (temporaryDirectory != null)
					{
						using (ICertificateStore store = SecurityUtils.CreateStore("Windows", temporaryDirectory, false))
						{
							store.Add(certificate, true, true);
						}

						using (ICertificateStore store = SecurityUtils.CreateStore("Windows", temporaryDirectory, false))
						{
							certificate = store.Find(thumbprint, true);
						}
					}


					return certificate;
				}
				catch (Exception e)
				{
					// Every failure inside the inner try, including the StatusExceptions thrown
					// while reading the reply, is traced and rethrown as BadUnexpectedError with
					// the original as inner exception.
					TraceBase<TraceStackModuleInfo>.Error(e, "Could not create a certificate via a proxy.");
					throw new StatusException(e, StatusCodes.BadUnexpectedError, "Could not create a certificate via a proxy.");
				}
				finally
				{
					// Deleting the command file is best effort: a failure here is swallowed so it
					// cannot hide the result or the original exception.
					if (commandFilePath != null)
					{
						try { File.Delete(commandFilePath); }
						catch { }
					}
				}
			}
			finally
			{
				// Deletes the staging folder and everything the generator wrote there, including
				// the private key file. A failure is only traced, so the certificate already
				// placed in the Windows store is still returned.
				if (temporaryDirectory != null)
				{
					try
					{
						if (Directory.Exists(storePath))
						{
							Directory.Delete(storePath, true);
						}
					}
					catch (Exception e)
					{
						TraceBase<TraceStackModuleInfo>.Error(e, "Could not delete temporary file containing private key at {0}.", storePath);
					}
				}

				if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
				{
					TraceBase<TraceStackModuleInfo>.InterfaceCall("<= CertificateFactory.CreateCertificate");
				}
			}
		}

		private static void TraceCertificateGeneratorfile(FileInfo executablePath, string tempFile)
		{
			// A line is masked only when it starts with one of these options followed by a space:
			// "-password abc" is logged as "-password ***". Key bytes and key paths are masked
			// along with passwords, while certificate and request lines are logged as they are.
			string[] secretOptions = new string[] { "-password", "-issuerKeyPassword", "-privateKeyPassword", "-privateKeyFilePath", "-issuerKeyFilePath" };

			TraceBlock traceBlock = TraceBase<TraceStackModuleInfo>.StartDataBlock();
			TraceBase<TraceStackModuleInfo>.Data(traceBlock, "Calling {0} with", executablePath.FullName);

			using (StreamReader reader = new StreamReader(tempFile))
			{
				string line = null;

				while ((line = reader.ReadLine()) != null)
				{
					foreach (string option in secretOptions)
					{
						if (line.StartsWith(option + " "))
						{
							line = option + " ***";
							break;
						}
					}

					TraceBase<TraceStackModuleInfo>.Data(traceBlock, "  {0}", line);
				}
			}

			TraceBase<TraceStackModuleInfo>.EndDataBlock(traceBlock);
		}

		/// <summary>
		/// Revokes the specified certificate.
		/// </summary>
		[Obsolete("Replaced by an")]
		public static void RevokeCertificate(
			string      storePath,
			ICertificate certificate,
			string      issuerKeyFilePath,
			string      issuerKeyFilePassword
			)
		{
			#region Local Variables
			// A revoke variant that passes the certificate through a second temp file by path
			// rather than inline. That file comes from Path.GetTempFileName, not GetTempFile, so
			// it does not get the user-only access rule.
			FileInfo executablePath = GetCertificateGeneratorPath();

			storePath = FilePathUtils.GetAbsoluteDirectoryPath(storePath, new FilePathSettings());

			if (storePath == null)
			{
				throw new StatusException(StatusCodes.BadInvalidArgument, "Certificate store does not exist: {0}", storePath);
			}

			string publicKeyFilePath = Path.GetTempFileName();
			string commandFilePath = GetTempFile();

			#endregion

			try
			{
				#region Create input file

				// The certificate's raw bytes are written to the file before the command refers to
				// its path, because the generator reads that file while it runs.
				File.WriteAllBytes(publicKeyFilePath, certificate.GetRawData());

				// create input file.
				using (StreamWriter writer = new StreamWriter(commandFilePath))
				{
					writer.WriteLine("-cmd revoke", storePath);

					if (!String.IsNullOrEmpty(storePath))
					{
						writer.WriteLine("-storePath {0}", storePath);
					}

					if (!String.IsNullOrEmpty(publicKeyFilePath))
					{
						writer.WriteLine("-publicKeyFilePath {0}", publicKeyFilePath);
					}

					if (!String.IsNullOrEmpty(issuerKeyFilePath))
					{
						writer.WriteLine("-issuerKeyFilePath {0}", issuerKeyFilePath);
					}

					if (!String.IsNullOrEmpty(issuerKeyFilePassword))
					{
						writer.WriteLine("-issuerKeyPassword {0}", issuerKeyFilePassword);
					}

					writer.WriteLine("");
					writer.Close();
				}
				#endregion

				Process process = new Process
				{
					StartInfo =
					{
						UseShellExecute = false,
						RedirectStandardOutput = false,
						RedirectStandardError = false,
						RedirectStandardInput = false,
						CreateNoWindow = true,
						FileName = executablePath.FullName,
						Arguments = "-f \"" + commandFilePath + "\"",
						WorkingDirectory = executablePath.DirectoryName
					}
				};

				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceCertificateGeneratorfile(executablePath, commandFilePath);
				}

				process.Start();
				process.WaitForExit();

				#region Read Response
				string line = null;

				// Success means no -cmd or -error line before the end of the file or a -thumbprint
				// line; the thumbprint is read but not returned.
				using (StreamReader reader = new StreamReader(commandFilePath))
				{
					while ((line = reader.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// check for failure.
							if (line.StartsWith("-cmd"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
							}

							// get the thumbprint of the certificate which was created.
							if (line.StartsWith("-thumbprint"))
							{
								string thumbprint = line.Substring("-thumbprint".Length).Trim();
								break;
							}

							// error messages start with '-error'
							if (line.StartsWith("-error"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, line);
							}
						}
					}
				}
				#endregion
			}
			catch (Exception e)
			{
				// Every failure in the try block, including the path lookup and process start,
				// reaches the caller as BadUnexpectedError with the original exception inside.
				throw new StatusException(e, StatusCodes.BadUnexpectedError, "Could not revoke a certificate via a proxy.");
			}
			finally
			{
				// Both temp files are removed whatever the outcome, with delete errors ignored.
				if (publicKeyFilePath != null)
				{
					try { File.Delete(publicKeyFilePath); }
					catch { }
				}

				if (commandFilePath != null)
				{
					try { File.Delete(commandFilePath); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Creates the certificate for an application instance.
		/// </summary>
		public static ICertificate Create(
			string   storePath,
			CreateCertificateSettings  settings
			)
		{
			if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
			{
				TraceBase<TraceStackModuleInfo>.InterfaceCall("=> CertificateFactory.CreateCertificate");
			}

			try
			{
				#region Check Arguments
				// Directory-store-only counterpart of CreateCertificate. Unlike CreateCertificate,
				// it does not wrap exceptions from the generator's reply, and it defaults the hash
				// size only when it is 0.
				if (settings == null)
				{
					throw new ArgumentNullException("settings");
				}

				FileInfo executablePath = GetCertificateGeneratorPath();

				if (!executablePath.Exists)
				{
					throw new StatusException(StatusCodes.BadConfigurationError, "Cannnot find the Opc.Ua.CertificateGenerator utility: {0}", executablePath);
				}

				// CreateAlways creates the folder if it is missing; without SuppressExceptions, a
				// bad path throws from here.
				storePath = FilePathUtils.GetAbsoluteDirectoryPath(storePath, new FilePathSettings() { CreateAlways = true });
				SetSuitableDefaults(settings);

				settings.SubjectName = SecurityUtils.ChangeSubjectNameDelimiter(settings.SubjectName, '/');

				string commandFilePath = GetTempFile();

				// create input file.
				#endregion

				try
				{
					#region Create command file

					using (StreamWriter writer = new StreamWriter(commandFilePath))
					{
						writer.WriteLine("-cmd issue");
						writer.WriteLine("-storePath {0}", storePath);

						if (!String.IsNullOrEmpty(settings.CommonName))
						{
							writer.WriteLine("-applicationName {0}", settings.CommonName);
						}

						if (!String.IsNullOrEmpty(settings.SubjectName))
						{
							writer.WriteLine("-subjectName {0}", settings.SubjectName);
						}

						if (!settings.IsCA)
						{
							if (!String.IsNullOrEmpty(settings.ApplicationUri))
							{
								writer.WriteLine("-applicationUri {0}", settings.ApplicationUri);
							}

							if (settings.DomainNames != null && settings.DomainNames.Count > 0)
							{
								StringBuilder buffer = new StringBuilder();

								for (int ii = 0; ii < settings.DomainNames.Count; ii++)
								{
									if (buffer.Length > 0)
									{
										buffer.Append(",");
									}

									buffer.Append(settings.DomainNames[ii]);
								}

								writer.WriteLine("-domainNames {0}", buffer.ToString());
							}
						}

						if (settings.StartTime > DateTime.MinValue)
						{
							writer.WriteLine("-startTime {0}", settings.StartTime.Ticks - new DateTime(1601, 1, 1).Ticks);
						}

						writer.WriteLine("-lifetimeInMonths {0}", settings.LifetimeInMonths);
						// Only 0 is replaced here, so 0 gives 256 but 128 is passed through as
						// 128, unlike the under-160 rule in CreateCertificate.
						ushort hashSize = settings.HashSizeInBits;

						if (hashSize == 0)
						{
							hashSize = 256;
						}

						writer.WriteLine("-hashSize {0}", hashSize);
						writer.WriteLine("-keySize {0}", settings.KeySize);

						if (!String.IsNullOrEmpty(settings.PrivateKeyPassword))
						{
							writer.WriteLine("-password {0}", settings.PrivateKeyPassword);
						}

						if (settings.IsCA)
						{
							writer.WriteLine("-ca true");
						}

						if (settings.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
						{
							writer.WriteLine("-pem true");
						}

						// There is no branch here for IssuerKeyFilePath; only an issuer object
						// supplies issuer key material in this method.
						if (settings.Issuer != null)
						{
							writer.WriteLine("-issuerCertificate {0}", new ByteString(settings.Issuer.Certificate.GetRawData()));
							writer.WriteLine("-issuerKeyFilePath {0}", new ByteString(settings.Issuer.PrivateKey));

							if (!String.IsNullOrEmpty(settings.Issuer.PrivateKeyPassword))
							{
								writer.WriteLine("-issuerKeyPassword {0}", settings.Issuer.PrivateKeyPassword);
							}

							if (settings.Issuer.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
							{
								writer.WriteLine("-pemInput true");
							}
						}


						writer.WriteLine("");
						writer.Close();
					}
					#endregion

					Process process = new Process
					{
						StartInfo =
						{
							UseShellExecute = false,
							RedirectStandardOutput = false,
							RedirectStandardError = false,
							RedirectStandardInput = false,
							CreateNoWindow = true,
							FileName = executablePath.FullName,
							Arguments = "-f \"" + commandFilePath + "\"",
							WorkingDirectory = executablePath.DirectoryName
						}
					};

					if (TraceBase<TraceStackModuleInfo>.IncludeData)
					{
						TraceCertificateGeneratorfile(executablePath, commandFilePath);
					}

					process.Start();
					process.WaitForExit();

					#region Read Response
					string line = null;
					string thumbprint = null;

					using (StreamReader reader = new StreamReader(commandFilePath))
					{
						while ((line = reader.ReadLine()) != null)
						{
							if (!String.IsNullOrEmpty(line))
							{
								// check for failure.
								if (line.StartsWith("-cmd"))
								{
									throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
								}

								// get the thumbprint of the certificate which was created.
								if (line.StartsWith("-thumbprint"))
								{
									thumbprint = line.Substring("-thumbprint".Length).Trim();
									break;
								}

								// error messages start with '-error'
								if (line.StartsWith("-error"))
								{
									throw new StatusException(StatusCodes.BadUnexpectedError, line);
								}
							}
						}
					}
					#endregion

					// The lookup is tried with true first and then false as the second argument.
					// If both return null, including when no -thumbprint line was read, it throws
					// BadConfiguration... no: it throws BadUnexpectedError naming the store path.
					using (ICertificateStore store = SecurityUtils.CreateStore(CertificateStoreType.Directory, storePath, false))
					{
						ICertificate certificate = store.Find(thumbprint, true);

						if (certificate == null)
						{
							certificate = store.Find(thumbprint, false);
						}

						if (certificate == null)
						{
							throw new StatusException(StatusCodes.BadUnexpectedError, "Could not find newly created certificate in the store: " + storePath);
						}

						return certificate;
					}
				}
				finally
				{
					if (commandFilePath != null)
					{
						try { File.Delete(commandFilePath); }
						catch { }
					}
				}
			}
			finally
			{
				if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
				{
					TraceBase<TraceStackModuleInfo>.InterfaceCall("<= CertificateFactory.CreateCertificate");
				}
			}
		}

		/// <summary>
		/// Revokes the specified certificate.
		/// </summary>
		public static void Revoke(
			 string storePath,
			 string thumbprint,
			 string password,
			 ICertificate certificate
		)
		{
			if (storePath == null)
			{
				throw new ArgumentNullException("storePath");
			}

			if (thumbprint == null)
			{
				throw new ArgumentNullException("thumbprint");
			}

			if (certificate == null)
			{
				throw new ArgumentNullException("certificate");
			}

			FileInfo executablePath = GetCertificateGeneratorPath();

			if (!executablePath.Exists)
			{
				throw new StatusException(StatusCodes.BadConfigurationError, "Cannnot find the Opc.Ua.CertificateGenerator utility: {0}", executablePath);
			}

			// Windows store paths are rejected because the issuer's private key must be read as a
			// file from a folder store.
			if (SecurityUtils.IsWindowStorePath(storePath))
			{
				throw new StatusException(StatusCodes.BadInvalidArgument, "Can only revoke certificates for issuers in a directory store.");
			}

			byte[] privateKeyFile = null;

			// The cast throws InvalidCastException if CreateStore returns some other store type;
			// StorePath replaces the argument with the store's own form of the path.
			using (DirectoryCertificateStore store = (DirectoryCertificateStore)SecurityUtils.CreateStore(storePath))
			{
				storePath = store.StorePath;

				if (store.Find(thumbprint) == null)
				{
					throw new StatusException(StatusCodes.BadInvalidArgument, "Cannot find issuer certificate.");
				}

				string privateKeyFilePath = store.GetPrivateKeyFilePath(thumbprint);

				if (privateKeyFilePath == null)
				{
					throw new StatusException(StatusCodes.BadInvalidArgument, "Cannot find issuer private key.");
				}

				// The issuer's private key is copied into memory before the store is disposed, so
				// the command below carries the key bytes inline rather than a path.
				privateKeyFile = File.ReadAllBytes(privateKeyFilePath);
			}

			string commandFilePath = GetTempFile();

			try
			{
				// create input file.
				using (StreamWriter writer = new StreamWriter(commandFilePath))
				{
					writer.WriteLine("-cmd revoke");
					writer.WriteLine("-storePath {0}", storePath);

					// Despite the option names, both values are inline ByteString text, not file
					// paths: the certificate to revoke and the issuer key just read.
					writer.WriteLine("-publicKeyFilePath {0}", new ByteString(certificate.GetRawData()));
					writer.WriteLine("-issuerKeyFilePath {0}", new ByteString(privateKeyFile));
	
					if (!String.IsNullOrEmpty(password))
					{
						writer.WriteLine("-issuerKeyPassword {0}", password);
					}

					writer.WriteLine("");
					writer.Close();
				}

				Process process = new Process
				{
					StartInfo =
				{
					UseShellExecute = false,
					RedirectStandardOutput = false,
					RedirectStandardError = false,
					RedirectStandardInput = false,
					CreateNoWindow = true,
					FileName = executablePath.FullName,
					Arguments = "-f \"" + commandFilePath + "\"",
					WorkingDirectory = executablePath.DirectoryName
				}
				};

				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceCertificateGeneratorfile(executablePath, commandFilePath);
				}

				process.Start();
				process.WaitForExit();

				#region Read Response
				string line = null;

				// There is no result payload. Returning normally means the reply had no -cmd or
				// -error line; exceptions are not wrapped here.
				using (StreamReader reader = new StreamReader(commandFilePath))
				{
					while ((line = reader.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// check for failure.
							if (line.StartsWith("-cmd"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
							}

							// error messages start with '-error'
							if (line.StartsWith("-error"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, line);
							}
						}
					}
				}
				#endregion
			}
			finally
			{
				if (commandFilePath != null)
				{
					try { File.Delete(commandFilePath); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Convers a certificate and private key to a new format.
		/// </summary>
		public static CertificateKeyPair Convert(
			 CertificateKeyPair input,
			 string newPassword,
			 string newKeyFormat
		)
		{
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}

			FileInfo executablePath = GetCertificateGeneratorPath();

			if (!executablePath.Exists)
			{
				throw new StatusException(StatusCodes.BadConfigurationError, "Cannnot find the Opc.Ua.CertificateGenerator utility: {0}", executablePath);
			}

			string commandFilePath = GetTempFile();

			try
			{
				// create input file.
				using (StreamWriter writer = new StreamWriter(commandFilePath))
				{
					writer.WriteLine("-cmd convert");

					writer.WriteLine("-publicKeyFilePath {0}", new ByteString(input.Certificate.GetRawData()));
					writer.WriteLine("-privateKeyFilePath {0}", new ByteString(input.PrivateKey));

					if (!String.IsNullOrEmpty(input.PrivateKeyPassword))
					{
						writer.WriteLine("-privateKeyPassword {0}", input.PrivateKeyPassword);
					}

					// A bool formats as True or False, so this line is always written, unlike the
					// -pem line that follows, which appears only when the new format is PEM.
					writer.WriteLine("-pemInput {0}", input.PrivateKeyFormat == CertificateKeyPairStoreType.PEM);

					if (newKeyFormat == CertificateKeyPairStoreType.PEM)
					{
						writer.WriteLine("-pem true");
					}

					if (!String.IsNullOrEmpty(newPassword))
					{
						writer.WriteLine("-password " + newPassword);
					}

					writer.WriteLine("");
					writer.Close();
				}

				Process process = new Process
				{
					StartInfo =
				{
					UseShellExecute = false,
					RedirectStandardOutput = false,
					RedirectStandardError = false,
					RedirectStandardInput = false,
					CreateNoWindow = true,
					FileName = executablePath.FullName,
					Arguments = "-f \"" + commandFilePath + "\"",
					WorkingDirectory = executablePath.DirectoryName
				}
				};

				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceCertificateGeneratorfile(executablePath, commandFilePath);
				}

				process.Start();
				process.WaitForExit();

				#region Read Response
				string line = null;

				using (StreamReader reader = new StreamReader(commandFilePath))
				{
					// The returned pair already carries the requested password and format; only
					// the certificate and key are filled in from the reply.
					CertificateKeyPair keyPair = new CertificateKeyPair();
					keyPair.PrivateKeyPassword = newPassword;
					keyPair.PrivateKeyFormat = newKeyFormat;

					while ((line = reader.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// check for failure.
							if (line.StartsWith("-cmd"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
							}

							// error messages start with '-error'
							if (line.StartsWith("-error"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, line);
							}

							// Either payload line may appear, in any order; continue moves past a
							// payload line once it is handled. If neither appears, the pair is
							// returned with Certificate and PrivateKey unset.
							if (line.StartsWith("-publicKeyFilePath"))
							{
								ByteString certificate = ByteString.Parse(line.Substring("-publicKeyFilePath".Length).Trim());
								keyPair.Certificate = SecurityUtils.LoadCertificate((byte[])certificate);
								continue;
							}

							if (line.StartsWith("-privateKeyFilePath"))
							{
								keyPair.PrivateKey = (byte[])ByteString.Parse(line.Substring("-privateKeyFilePath".Length).Trim());
								continue;
							}
						}
					}

					return keyPair;
				}
				#endregion
			}
			finally
			{
				if (commandFilePath != null)
				{
					try { File.Delete(commandFilePath); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Replaces the existing certificate with the new one and retains the existing private key.
		/// </summary>
		public static ICertificate Replace(
			 ICertificate newCertificate,
			 ICertificate existingCertificate
		)
		{
			if (newCertificate == null)
			{
				throw new ArgumentNullException("newCertificate");
			}

			if (existingCertificate == null)
			{
				throw new ArgumentNullException("existingCertificate");
			}

			FileInfo executablePath = GetCertificateGeneratorPath();

			if (!executablePath.Exists)
			{
				throw new StatusException(StatusCodes.BadConfigurationError, "Cannnot find the Opc.Ua.CertificateGenerator utility: {0}", executablePath);
			}

			// The existing private key is needed because it is exported below as PFX and sent with
			// the new certificate.
			if (!existingCertificate.HasPrivateKey)
			{
				throw new StatusException(StatusCodes.BadInvalidArgument, "Existing certificate must have a PrivateKey.");
			}

			string commandFilePath = GetTempFile();

			try
			{
				// create input file.
				using (StreamWriter writer = new StreamWriter(commandFilePath))
				{
					writer.WriteLine("-cmd replace");
					writer.WriteLine("-publicKeyFilePath {0}", new ByteString(newCertificate.GetRawData()));
					// The PFX export takes no password, so the key travels in the command file
					// without one.
					writer.WriteLine("-privateKeyFilePath {0}", new ByteString(existingCertificate.InternalCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx)));
					writer.WriteLine("");
					writer.Close();
				}

				Process process = new Process
				{
					StartInfo =
					{
						UseShellExecute = false,
						RedirectStandardOutput = false,
						RedirectStandardError = false,
						RedirectStandardInput = false,
						CreateNoWindow = true,
						FileName = executablePath.FullName,
						Arguments = "-f \"" + commandFilePath + "\"",
						WorkingDirectory = executablePath.DirectoryName
					}
				};

				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceCertificateGeneratorfile(executablePath, commandFilePath);
				}

				process.Start();
				process.WaitForExit();

				#region Read Response
				string line = null;

				using (StreamReader reader = new StreamReader(commandFilePath))
				{
					while ((line = reader.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// check for failure.
							if (line.StartsWith("-cmd"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
							}

							// error messages start with '-error'
							if (line.StartsWith("-error"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, line);
							}

							// The reply's -privateKeyFilePath line holds the combined certificate
							// and key; it is wrapped in a Certificate with an empty password.
							if (line.StartsWith("-privateKeyFilePath"))
							{
								byte[] certificate = (byte[])ByteString.Parse(line.Substring("-privateKeyFilePath".Length).Trim());
								return new Certificate(certificate, String.Empty);
							}
						}
					}
				}

				// Reached only when the reply had no -privateKeyFilePath line, which counts as a
				// failed run.
				throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
				#endregion
			}
			finally
			{
				if (commandFilePath != null)
				{
					try { File.Delete(commandFilePath); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Signs a certificate using the specified settings.
		/// </summary>
		public static ICertificate Sign(
			byte[] certificateRequest,
			CertificateKeyPair issuer,
			SignCertificateSettings settings
			)
		{
			if (certificateRequest == null)
			{
				throw new ArgumentNullException("certificateRequest");
			}

			if (issuer == null)
			{
				throw new ArgumentNullException("issuer");
			}

			// A null settings object means all defaults: the hash size becomes 256 and no subject,
			// URI, domains or start time are sent.
			if (settings == null)
			{
				settings = new SignCertificateSettings();
			}

			FileInfo executablePath = GetCertificateGeneratorPath();

			if (!executablePath.Exists)
			{
				throw new StatusException(StatusCodes.BadConfigurationError, "Cannnot find the Opc.Ua.CertificateGenerator utility: {0}", executablePath);
			}

			string commandFilePath = GetTempFile();

			try
			{
				// create input file.
				using (StreamWriter writer = new StreamWriter(commandFilePath))
				{
					writer.WriteLine("-cmd process");
					// The request bytes and issuer key go inline as ByteString text under option
					// names that say file path.
					writer.WriteLine("-requestFilePath {0}", new ByteString(certificateRequest));
					writer.WriteLine("-issuerKeyFilePath {0}", new ByteString(issuer.PrivateKey));

					if (!String.IsNullOrEmpty(issuer.PrivateKeyPassword))
					{
						writer.WriteLine("-issuerKeyPassword {0}", issuer.PrivateKeyPassword);
					}

					if (!String.IsNullOrEmpty(settings.SubjectName))
					{
						writer.WriteLine("-subjectName {0}", settings.SubjectName);
					}

					if (!String.IsNullOrEmpty(settings.ApplicationUri))
					{
						writer.WriteLine("-applicationUri {0}", settings.ApplicationUri);
					}

					if (settings.DomainNames != null && settings.DomainNames.Count > 0)
					{
						StringBuilder buffer = new StringBuilder();

						for (int ii = 0; ii < settings.DomainNames.Count; ii++)
						{
							if (buffer.Length > 0)
							{
								buffer.Append(",");
							}

							buffer.Append(settings.DomainNames[ii]);
						}

						writer.WriteLine("-domainNames {0}", buffer.ToString());
					}

					if (settings.StartTime > DateTime.MinValue)
					{
						writer.WriteLine("-startTime {0}", settings.StartTime.Ticks - new DateTime(1601, 1, 1).Ticks);
					}

					writer.WriteLine("-lifetimeInMonths {0}", settings.LifetimeInMonths);
					// Only 0 is replaced here: 0 gives 256, while any other value, including 128,
					// is sent unchanged.
					writer.WriteLine("-hashSize {0}", (settings.HashSizeInBits == 0) ? (ushort)256 : settings.HashSizeInBits);

					writer.WriteLine("");
					writer.Close();
				}

				Process process = new Process
				{
					StartInfo =
					{
						UseShellExecute = false,
						RedirectStandardOutput = false,
						RedirectStandardError = false,
						RedirectStandardInput = false,
						CreateNoWindow = true,
						FileName = executablePath.FullName,
						Arguments = "-f \"" + commandFilePath + "\"",
						WorkingDirectory = executablePath.DirectoryName
					}
				};

				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceCertificateGeneratorfile(executablePath, commandFilePath);
				}

				process.Start();
				process.WaitForExit();

				#region Read Response
				string line = null;

				using (StreamReader reader = new StreamReader(commandFilePath))
				{
					while ((line = reader.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// check for failure.
							if (line.StartsWith("-cmd"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
							}

							// error messages start with '-error'
							if (line.StartsWith("-error"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, line);
							}

							// The first -publicKeyFilePath line is the signed certificate and ends
							// the method; a reply without one throws after the loop.
							if (line.StartsWith("-publicKeyFilePath"))
							{
								byte[] certificateData = (byte[])ByteString.Parse(line.Substring("-publicKeyFilePath".Length).Trim());
								return new Certificate(certificateData);
							}
						}
					}

					throw new StatusException(StatusCodes.BadUnexpectedError, "Invalid response produced by the CertificateGenerator.");
				}
				#endregion
			}
			finally
			{
				if (commandFilePath != null)
				{
					try { File.Delete(commandFilePath); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Creates a signing request.
		/// </summary>
		public static byte[] CreateRequest(
			CertificateKeyPair requestor,
			CreateRequestSettings settings
			)
		{
			if (requestor == null)
			{
				throw new ArgumentNullException("requestor");
			}

			if (settings == null)
			{
				settings = new CreateRequestSettings();
			}

			FileInfo executablePath = GetCertificateGeneratorPath();

			if (!executablePath.Exists)
			{
				throw new StatusException(StatusCodes.BadConfigurationError, "Cannnot find the Opc.Ua.CertificateGenerator utility: {0}", executablePath);
			}

			// Both a null and a zero-length key are rejected before any temp file is made, so no
			// cleanup is needed on this path.
			if (requestor.PrivateKey == null || requestor.PrivateKey.Length == 0)
			{
				throw new StatusException(StatusCodes.BadInvalidArgument, "A private key is required to create a signing request.");
			}

			string commandFilePath = GetTempFile();

			try
			{
				// create input file.
				using (StreamWriter writer = new StreamWriter(commandFilePath))
				{
					writer.WriteLine("-cmd request");

					// The requestor's certificate and private key are sent inline; the PEM and
					// password lines tell the generator how to read the key.
					writer.WriteLine("-publicKeyFilePath {0}", new ByteString(requestor.Certificate.GetRawData()));
					writer.WriteLine("-privateKeyFilePath {0}", new ByteString(requestor.PrivateKey));

					if (requestor.PrivateKeyFormat == CertificateKeyPairStoreType.PEM)
					{
						writer.WriteLine("-pemInput true");
					}

					if (!String.IsNullOrEmpty(requestor.PrivateKeyPassword))
					{
						writer.WriteLine("-privateKeyPassword {0}", requestor.PrivateKeyPassword);
					}

					if (!String.IsNullOrEmpty(settings.SubjectName))
					{
						writer.WriteLine("-subjectName {0}", settings.SubjectName);
					}

					if (!String.IsNullOrEmpty(settings.ApplicationUri))
					{
						writer.WriteLine("-applicationUri {0}", settings.ApplicationUri);
					}

					if (settings.DomainNames != null && settings.DomainNames.Count > 0)
					{
						StringBuilder buffer = new StringBuilder();

						for (int ii = 0; ii < settings.DomainNames.Count; ii++)
						{
							if (buffer.Length > 0)
							{
								buffer.Append(",");
							}

							buffer.Append(settings.DomainNames[ii]);
						}

						writer.WriteLine("-domainNames {0}", buffer.ToString());
					}

					writer.WriteLine("-hashSize {0}", (settings.HashSizeInBits == 0) ? (ushort)256 : settings.HashSizeInBits);

					writer.WriteLine("");
					writer.Close();
				}

				Process process = new Process
				{
					StartInfo =
					{
						UseShellExecute = false,
						RedirectStandardOutput = false,
						RedirectStandardError = false,
						RedirectStandardInput = false,
						CreateNoWindow = true,
						FileName = executablePath.FullName,
						Arguments = "-f \"" + commandFilePath + "\"",
						WorkingDirectory = executablePath.DirectoryName
					}
				};

				if (TraceBase<TraceStackModuleInfo>.IncludeData)
				{
					TraceCertificateGeneratorfile(executablePath, commandFilePath);
				}

				process.Start();
				process.WaitForExit();

				#region Read Response
				string line = null;

				using (StreamReader reader = new StreamReader(commandFilePath))
				{
					while ((line = reader.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// check for failure.
							if (line.StartsWith("-cmd"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, "Input file was not processed properly.");
							}

							// error messages start with '-error'
							if (line.StartsWith("-error"))
							{
								throw new StatusException(StatusCodes.BadUnexpectedError, line);
							}

							// The first -requestFilePath line is decoded and returned as the
							// request bytes; a reply without one falls through to the throw below.
							if (line.StartsWith("-requestFilePath"))
							{
								byte[] request = (byte[])ByteString.Parse(line.Substring("-requestFilePath".Length).Trim());
								return request;
							}
						}
					}

					throw new StatusException(StatusCodes.BadUnexpectedError, "Invalid response produced by the CertificateGenerator.");
				}
				#endregion
			}
			finally
			{
				if (commandFilePath != null)
				{
					try { File.Delete(commandFilePath); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Gets the path to the certificate generator executable.
		/// </summary>
		private static FileInfo GetCertificateGeneratorPath()
		{
			// The search starts in the configured directory, or in the executing assembly's folder
			// when none is set; that directory must exist or a configuration error is thrown.
			string path = CertificateGeneratorPath;

			if (String.IsNullOrEmpty(path))
			{
				FileInfo executable = new FileInfo(Assembly.GetExecutingAssembly().Location);
				path = executable.Directory.FullName;
			}

			DirectoryInfo directory = new DirectoryInfo(path);

			if (!directory.Exists)
			{
				throw new StatusException(StatusCodes.BadConfigurationError, "Cannot find the path to the CertificateGenerator utility. Please check your configuration. CertificateGeneratorPath={0}", CertificateGeneratorPath);
			}

			path = directory.FullName;
			// The executable is first looked for directly in the start directory.
			path += @"\Opc.Ua.CertificateGenerator.exe";

			path = FilePathUtils.GetAbsoluteFilePath(path, new FilePathSettings { SuppressExceptions = true });

			if (path != null)
			{
				return new FileInfo(path);
			}

			if (path == null)
			{
				// Then a Bin subfolder is tried in the start directory and in each parent up to
				// the root: for a start of X\Y it checks X\Y\Bin, then X\Bin, then the root's Bin.
				// The first existing file wins.
				while (directory != null)
				{
					path = directory.FullName;
					path += @"\Bin\Opc.Ua.CertificateGenerator.exe";

					path = FilePathUtils.GetAbsoluteFilePath(path, new FilePathSettings { SuppressExceptions = true });

					if (path != null)
					{
						return new FileInfo(path);
					}

					directory = directory.Parent;
				}
			}

			// The error reports the configured path, or the assembly folder when none is set,
			// rather than the last path tried.
			if (path == null || !File.Exists(path))
			{
				path = CertificateGeneratorPath;

				if (String.IsNullOrEmpty(path))
				{
					FileInfo executable = new FileInfo(Assembly.GetExecutingAssembly().Location);
					path = executable.Directory.FullName;
				}

				throw new StatusException(StatusCodes.BadConfigurationError, "Cannot find the CertificateGenerator utility in {0}. Please check your configuration.", path);
			}

			return new FileInfo(path);
		}

		/// <summary>
		/// Sets suitable defaults for a certificate request.
		/// </summary>
		private static void SetSuitableDefaults(CreateCertificateSettings settings)
		{
			// Worked cases: KeySize 0 becomes 1024; 2048 passes; 1536 leaves remainder 512 and
			// throws below.
			if (settings.KeySize < 1024)
			{
				settings.KeySize = 1024;
			}

			if (settings.KeySize % 1024 != 0)
			{
				throw new ArgumentNullException("keySize", "PublicKeyAlgorithm must be a multiple of 1024.");
			}

			// A lifetime of 0 or less is raised to one month.
			if (settings.LifetimeInMonths < 1)
			{
				settings.LifetimeInMonths = 1;
			}

			IList<string> distinguishedName = null;


			if (!String.IsNullOrEmpty(settings.SubjectName))
			{
				distinguishedName = SecurityUtils.ParseDistinguishedName(settings.SubjectName);
			}

			// Without a common name, it is taken from the first CN= part of the subject, trimmed.
			// A subject with no CN= part leaves CommonName unchanged.
			if (String.IsNullOrEmpty(settings.CommonName))
			{
				if (distinguishedName == null || distinguishedName.Count == 0)
				{
					throw new ArgumentNullException("applicationName", "Must specify a applicationName or a subjectName.");
				}

				for (int ii = 0; ii < distinguishedName.Count; ii++)
				{
					if (distinguishedName[ii].StartsWith("CN="))
					{
						settings.CommonName = distinguishedName[ii].Substring(3).Trim();
						break;
					}
				}
			}

			StringBuilder buffer = new StringBuilder();

			// Control characters and the characters / , ; are replaced with '+', since later steps
			// use / as the subject delimiter. "My/App,1" becomes "My+App+1".
			for (int ii = 0; ii < settings.CommonName.Length; ii++)
			{
				char ch = settings.CommonName[ii];

				if (Char.IsControl(ch) || ch == '/' || ch == ',' || ch == ';')
				{
					ch = '+';
				}

				buffer.Append(ch);
			}

			settings.CommonName = buffer.ToString();

			if (!settings.IsCA)
			{
				// The default URI is "urn:", then the first domain name or localhost, a colon, and
				// the common name with whitespace and '+' turned into '_'. Domains ["host1"] and
				// name "My App" give "urn:host1:My_App".
				if (String.IsNullOrEmpty(settings.ApplicationUri))
				{
					StringBuilder uri = new StringBuilder();
					uri.Append("urn:");

					if (settings.DomainNames != null && settings.DomainNames.Count > 0)
					{
						uri.Append(settings.DomainNames[0]);
					}
					else
					{
						uri.Append("localhost");
					}

					uri.Append(":");

					for (int ii = 0; ii < settings.CommonName.Length; ii++)
					{
						char ch = settings.CommonName[ii];

						if (Char.IsWhiteSpace(ch) || ch == '+')
						{
							ch = '_';
						}

						uri.Append(ch);
					}

					settings.ApplicationUri = uri.ToString();
				}

				// The check also applies to a URI supplied by the caller, and it must pass as an
				// absolute URI string.
				if (!Uri.IsWellFormedUriString(settings.ApplicationUri, UriKind.Absolute))
				{
					throw new ArgumentNullException("applicationUri", "Must specify a valid URL.");
				}
			}

			// The default subject is CN plus the sanitised common name, with the first domain
			// added as DC using the / delimiter: "CN=My App/DC=host1".
			if (String.IsNullOrEmpty(settings.SubjectName))
			{
				settings.SubjectName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "CN={0}", settings.CommonName);

				if (settings.DomainNames != null && settings.DomainNames.Count > 0)
				{
					settings.SubjectName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/DC={1}", settings.SubjectName, settings.DomainNames[0]);
				}
			}
		}
		#endregion
	}
}
