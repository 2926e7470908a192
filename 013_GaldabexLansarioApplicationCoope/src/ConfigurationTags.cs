/*
 * Holds device (Equipment), connection (Link) and endpoint settings as XmlSerializer reads them.
 * In SerializableEquipment, SerializableLink, EndPoint and UserEntityToken each XML element is
 * stored as raw text in a Str* member, and a typed [XmlIgnore] property parses and checks that
 * text only when it is read. ToEquipment and ToLink read those typed properties to build the plain
 * Equipment and Link objects, so validation happens during conversion rather than during
 * deserialization. A bad value surfaces as a Missing, OutOfBound or ProhibitedCharacters
 * exception, and the enums at the end define the names each parser accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Galdabex.Lansario.Application.Cooperate.ConfigurationManager
{
	#region Classes des balises de configuration Driver

	#region Classe Equipment
	/// <summary>
	/// Keeping each element as text lets XmlSerializer accept any content; the typed properties
	/// further down do the parsing and range checks, and their setters write values back into the
	/// Str* members.
	/// </summary>
	public class SerializableEquipment
    {
        #region Propriétés
        /// <summary>
        /// Optional.
        /// </summary>
        [XmlElement(ElementName = "AckAlarm")]
        public string StrAckAlarm { get; set; }

        /// <summary>
        /// Optional.
        /// Three numbers separated by '/'.
        /// </summary>
        [XmlElement(ElementName = "Address")]
        public string StrAddress;

        /// <summary>
        /// Authentication method of the device.
        /// </summary>
        [XmlElement(ElementName = "AuthenticationMethod")]
        public string StrAuthenticationMethod;

        /// <summary>
        /// Mandatory.
        /// Name of the device (letters, digits, '-' and '_').
        /// </summary>
        [XmlElement(ElementName = "Name")]
        public string StrName { get; set; }

        /// <summary>
        /// Optional.
        /// Device password.
        /// </summary>
        [XmlElement(ElementName = "Password")]
        public string StrPassword { get; set; }

        /// <summary>
        /// Set PController number. Must be between 1 and 4.
        /// </summary>    
        [XmlElement(ElementName = "PCNumber")]
        public string StrPCNumber { get; set; }

        /// <summary>
        /// Optional.
        /// Device serial number
        /// </summary>
        [XmlElement(ElementName = "SerialNumber")]
        public string StrSerialNumber { get; set; }

        /// <summary>
        /// Optional.
        /// </summary>
        [XmlElement(ElementName = "SetDateTime")]
        public string StrSetDateTime { get; set; }

        /// <summary>
        /// Mandatory.
        /// Type of the device.
        /// Possible value are : 
        /// S500
        /// AS
        /// S4
        /// DL
        /// </summary>
        [XmlElement(ElementName = "Type")]
        public string StrType { get; set; }
        #region Links 
        /// <summary>
        /// list des entités d'adresses IP
        /// </summary>
        [XmlArray]
        public List<SerializableLink> Links { get; set; }
        #endregion
        #endregion

        /// <summary>
        /// Starting with an empty list lets ToEquipment iterate Links even when it is never
        /// replaced during deserialization.
        /// </summary>
        public SerializableEquipment()
        {
            Links = new List<SerializableLink>();
        }
        /// <summary>
        /// extrait des données nécessaires au bon fonctionnement du driver
        /// </summary>
        /// <returns></returns>
        public Equipment ToEquipment()
        {
            List<Link> lstLinks = new List<Link>();
            // Each link is validated by its own ToLink, so the first invalid link throws and
            // aborts the whole conversion.
            foreach (SerializableLink item in Links)
            {
                lstLinks.Add(item.ToLink());
            }
            // Every typed getter runs inside this initializer, in the listed order, so an invalid
            // Address throws before Name is checked. AuthenticationMethod.Value and PCNumber.Value
            // throw InvalidOperationException when the getter returns null, which makes those two
            // elements required in practice.
            return new Equipment()
            {
                AckAlarm = AckAlarm,
                Address = Address,
                AuthenticationMethod = AuthenticationMethod.Value,
                Links = lstLinks,
                Name = Name,
                Password = Password,
                PCNumber = PCNumber.Value,
                SerialNumber = SerialNumber,
                SetDateTime = SetDateTime,
                Type = Type
            };
        }

        #region Propriétés xml non limité
        /// <summary>
        /// Empty or unparsable text yields null rather than an exception; bool.TryParse accepts
        /// "true" or "False" in any case.
        /// </summary>
        [XmlIgnore]
        public bool? AckAlarm
        {
            get
            {
                if (string.IsNullOrEmpty(StrAckAlarm))
                {
                    return null;
                }
                else
                {
                    bool isAck;
                    if (bool.TryParse(StrAckAlarm, out isAck))
                    {
                        return isAck;
                    }
                    return null;
                }
            }
            set
            {
                // Assigning null leaves the previous text untouched instead of clearing it.
                if (value != null)
                {
                    StrAckAlarm = value.ToString();
                }
            }
        }

        /// <summary>
        /// A missing address becomes an empty string, not null, which Equipment.NoSite then reads
        /// as site 0.
        /// </summary>
        [XmlIgnore]
        public string Address
        {
            get
            {
                if (string.IsNullOrEmpty(StrAddress))
                {
                    return "";
                }
                else
                {
                    string[] strTab = StrAddress.Split('/');
                    int siteNum, eqptNum, ctrNum;
                    // All three '/'-separated parts must be integers within range: site 0–65535,
                    // equipment 0–9999, controller 0–9999. For example, "12/3/45" passes and is
                    // returned unchanged, while "70000/1/1" or "1/2" throws.
                    if (strTab.GetLength(0) == 3 && int.TryParse(strTab[0], out siteNum) && int.TryParse(strTab[1], out eqptNum) && 
                        int.TryParse(strTab[2], out ctrNum) && siteNum >= 0 && siteNum <= 65535 && eqptNum >= 0 && eqptNum <= 9999 && ctrNum >= 0 && ctrNum <= 9999)
                    {
                        return StrAddress;
                    }
                    else
                    {
                        throw new OutOfBoundException(StrName, "Address", StrAddress);
                    }
                }
            }
            set
            {
                StrAddress = value;
            }
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive and also accepts the alias names, so "Secured" yields
        /// Authority. An unknown name yields null here, and the exception only appears later
        /// through .Value in ToEquipment.
        /// </summary>
        [XmlIgnore]
        public EnumAuthenticationMethod? AuthenticationMethod
        {
            get
            {
                if (string.IsNullOrEmpty(StrAuthenticationMethod))
                {
                    return null;
                }
                else
                {
                    try
                    {
                        EnumAuthenticationMethod mode;
                        if (Enum.TryParse(StrAuthenticationMethod, out mode))
                        {
                            return mode;
                        }
                    }
                    catch { }
                    return null;
                }
            }
            set
            {
                if (value != null)
                {
                    StrAuthenticationMethod = value.ToString();
                }
            }
        }
        [XmlIgnore]
        public string Name
        {
            // Name is the only mandatory check that reports "Unknown", because no device name
            // exists yet to identify the entry.
            get
            {
                if (string.IsNullOrEmpty(StrName))
                {
                    throw new MissingException("Unknown", "Name");
                }
                else
                {
                    // Correction afin de supporter les caractères underscore
                    Regex r = new Regex(@"[a-z]|[A-Z]|[0-9]|\-|_");
                    // The pattern matches one allowed character at a time, so the match count
                    // equals the length only when every character is a letter, digit, '-' or '_'.
                    // For example, "Pump_01" gives 7 matches for 7 characters and passes, while
                    // "Pump 01" gives 6 of 7 and throws.
                    MatchCollection matches = r.Matches(StrName);
                    if (matches.Count == StrName.Length)
                    {
                        return StrName;
                    }
                    else
                    {
                        throw new ProhibitedCharactersException(StrName, "Name", StrName);
                    }
                }
            }
            set
            {
                StrName = value;
            }
        }

        [XmlIgnore]
        public string Password
        {
            get
            {
                // Only null is replaced; an empty password element is returned as an empty string
                // as it stands.
                if (StrPassword == null)
                {
                    return string.Empty;
                }
                else
                {
                    return StrPassword;
                }
            }
            set
            {
                StrPassword = value;
            }
        }

        [XmlIgnore]
        public int? PCNumber
        {
            get
            {
				if (string.IsNullOrEmpty(StrPCNumber))
				{
					return null;
				}
				int iPCNumber;
				// Only 1 to 4 are accepted, so "0", "5" or "x" throws, while a missing element
				// gives null.
				if (int.TryParse(StrPCNumber, out iPCNumber) && (iPCNumber > 0 && iPCNumber <= 4))
				{
					return iPCNumber;
				}
				else
				{
					throw new OutOfBoundException(StrName, "PCNumber", StrPCNumber);
				}
			}
            set
            {
                // Nullable.ToString() returns an empty string for null, so setting null stores ""
                // and the getter later reads it back as null.
                StrPCNumber = value.ToString();
            }
        }

		[XmlIgnore]
		public string SerialNumber
		{
			get
			{
				if (string.IsNullOrEmpty(StrSerialNumber))
				{
					// A missing serial number defaults to the text "0", not to null.
					return "0";
				}
				else
				{
					long serialNumber;

					if (long.TryParse(StrSerialNumber, out serialNumber))
					{
						// The upper bound is the largest 13-digit number. The value is reformatted
						// with the invariant culture, so "00123" comes back as "123".
						if (serialNumber >= 0 && serialNumber <= 9999999999999)
						{
							return (serialNumber).ToString(CultureInfo.InvariantCulture);
						}
						else
						{
							throw new OutOfBoundException(StrName, "SerialNumber", StrSerialNumber);
						}
					}
					else
					{
						throw new OutOfBoundException(StrName, "SerialNumber", StrSerialNumber);
					}
				}
			}
			set
			{
				StrSerialNumber = value.ToString();
			}
		}
		
        [XmlIgnore]
        public bool? SetDateTime
        {
            get
            {
                bool setDateTime;
                // Like AckAlarm, a missing or unparsable value is reported as null and never
                // throws.
                if (!string.IsNullOrEmpty(StrSetDateTime) && bool.TryParse(StrSetDateTime, out setDateTime))
                {
                    return setDateTime;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                StrSetDateTime = value.ToString();
            }
        }

        /// <summary>
        /// Type is mandatory: empty text throws MissingException and an unknown name throws
        /// OutOfBoundException. Enum.TryParse also accepts numeric text, and the enum has NRTCP and
        /// Supervisor besides the four names listed above.
        /// </summary>
        [XmlIgnore]
        public EnumEquipmentType Type
        {
            get
            {
                if (!string.IsNullOrEmpty(StrType))
                {
                    EnumEquipmentType type;
                    if (Enum.TryParse(StrType, out type))
                    {
                        return type;
                    }
                    else
                    {
                        // This message uses the Name property rather than StrName, so an invalid
                        // or missing name throws its own exception first.
                        throw new OutOfBoundException(Name, "Type", StrType);
                    }
                }
                else
                {
                    throw new MissingException();
                }
            }
            set
            {
                StrType = value.ToString();
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds the validated values produced by SerializableEquipment.ToEquipment;
    /// ConfigurationFilePath is not filled by that conversion.
    /// </summary>
    public class Equipment
    {
        #region Champs
        /// <summary>
        /// Optional.
        /// </summary>
        public bool? AckAlarm;

        /// <summary>
        /// Optional.
        /// Three numbers separated by '/'.
        /// </summary>
        public string Address;

        /// <summary>
        /// Authentication method of the device.
        /// </summary>
        public EnumAuthenticationMethod AuthenticationMethod;

        /// <summary>
        /// Mandatory.
        /// Name of the device (letters, digits, '-' and '_').
        /// </summary>
        public string Name;

        /// <summary>
        /// Optional.
        /// Device password.
        /// </summary>
        public string Password;

        /// <summary>
        /// Set PController number. Must be between 1 and 4.
        /// </summary>
        public int PCNumber;

        /// <summary>
        /// Optional.
        /// Device serial number
        /// </summary>
        public string SerialNumber;

        /// <summary>
        /// Optional.
        /// </summary>
        public bool? SetDateTime;

        /// <summary>
        /// Mandatory.
        /// Type of the device.
        /// Possible value are : 
        /// S500
        /// AS
        /// S4
        /// DL
        /// </summary>
        public EnumEquipmentType Type;
        #endregion

        /// <summary>
        /// The site number is the first '/'-separated part of Address; for example, "12/3/45" gives
        /// 12. An empty address, an address without '/', or a non-numeric first part gives 0, since
        /// TryParse leaves noSite at 0 on failure.
        /// </summary>
        public int NoSite
        {
            get
            {
                if (string.IsNullOrEmpty(Address))
                {
                    return 0;
                }
                else if (Address.Contains("/"))
                {
                    string strSite = Address.Split('/')[0];
                    int noSite = 0;
                    int.TryParse(strSite, out noSite);
                    return noSite;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Liste des points vers lesquels le Driver va tenter une connexion pour adresser l'Equipment en question
        /// </summary>
        [XmlArray]
        public List<Link> Links { get; set; }
        /// <summary>
        /// Constructeur de l'Equipment
        /// </summary>
        public Equipment()
        {
        }
        /// <summary>
        /// Chemin du fichier de configuration associé au driver en cours d'exécution
        /// </summary>
        public string ConfigurationFilePath;
    }
    #endregion

    #region Classe Link

    /// <summary>
    /// The XmlType name makes each item of the Links array read from a Link element.
    /// </summary>
    [XmlTypeAttribute("Link")]
    public class SerializableLink
    {

        //Conversion des données du XML pour le driver
        public Link ToLink()
        {
            // Neither .Value here can throw: MinimumCommunicationInterval returns 0 when missing,
            // and NbCommTry either returns a value or throws its own exception.
            return new Link()
            {
                IPAddress = IPAddress,
                MinimumCommunicationInterval = MinimumCommunicationInterval.Value,
                NbCommTry = NbCommTry.Value
            };
        }
        #region Propriétés xml non limité

        [XmlIgnore]
        public string IPAddress
        {
            get
            {
                // A missing address raises LinkMissingException; a malformed one raises
                // LinkOutOfBoundException.
                if (string.IsNullOrEmpty(StrIPAddress))
                {
                    throw new LinkMissingException("IPAddress");
                }
                else
                {
                    try
                    {
                        System.Net.IPAddress.Parse(StrIPAddress.Split(':')[0]);
                        return StrIPAddress;
                    }
                    catch
                    {
                        throw new LinkOutOfBoundException(StrIPAddress, "IPAddress");
                    }
                }
            }
            set
            {
                StrIPAddress = value;
            }
        }
        /// <summary>
        /// Mandatory.
        /// IP v4 address.
        /// Possible value are : 
        /// xxx.xxx.xxx.xxx
        /// </summary>
        [XmlElement(ElementName = "IPAddress")]
        public string StrIPAddress { get; set; }

        [XmlIgnore]
        public int? MinimumCommunicationInterval
        {
            get
            {
                // Unlike NbCommTry, an empty element is valid and means 0; a present value must
                // lie between 0 and 65535.
                if (!string.IsNullOrEmpty(StrMinimumCommunicationInterval))
                {
                    int minimumCommunicationInterval;
                    if (int.TryParse(StrMinimumCommunicationInterval, out minimumCommunicationInterval) && minimumCommunicationInterval >= 0 && minimumCommunicationInterval <= 65535)
                    {
                        return minimumCommunicationInterval;
                    }
                    else
                    {
                        throw new LinkOutOfBoundException(StrMinimumCommunicationInterval, "MinimumCommunicationInterval");
                    }
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                StrMinimumCommunicationInterval = value.ToString();
            }
        }
        /// <summary>
        /// Optional.
        /// Default value is 0.
        /// The waiting time between each communication that WILL-DO the driver.
        /// Possible value are : 
        /// 0 to 65535 (0= maximum speed possible)
        /// </summary>
        [XmlElement(ElementName = "MinimumCommunicationInterval")]
        public string StrMinimumCommunicationInterval { get; set; }

        [XmlIgnore]
        public int? NbCommTry
        {
            get
            {
                if (string.IsNullOrEmpty(StrNbCommTry))
                {
                    throw new LinkMissingException("NbCommTry");
                }
                else
                {
                    int nbCommTry;
                    // A retry count must be between 1 and 10 inclusive, so "0" or "11" throws
                    // LinkOutOfBoundException.
                    if (int.TryParse(StrNbCommTry, out nbCommTry) && nbCommTry > 0 && nbCommTry <= 10)
                    {
                        return nbCommTry;
                    }
                    else
                    {
                        throw new LinkOutOfBoundException(StrNbCommTry, "NbCommTry");
                    }
                }
            }
            set
            {
                StrNbCommTry = value.ToString();
            }
        }
        /// <summary>
        /// Mandatory.
        /// Possible value are : 
        /// 1 2 3 4 5 6 7 8 9 10
        /// This parameter correspond to the maximum number of communication try that the driver WILL-DO a command before send a 'not responding' if device don't answer.
        /// </summary>
        [XmlElement(ElementName = "NbCommTry")]
        public string StrNbCommTry { get; set; }
        #endregion
    }
    #region Classe Link driver
    /// <summary>
    /// Balise Link
    /// </summary>
    public class Link
    {
        /// <summary>
        /// Mandatory.
        /// IP v4 address.
        /// Possible value are : 
        /// xxx.xxx.xxx.xxx
        /// </summary>
        public string IPAddress;

        /// <summary>
        /// Optional.
        /// Default value is 0.
        /// The waiting time between each communication that WILL-DO the driver.
        /// Possible value are : 
        /// 0 to 65535 (0= maximum speed possible)
        /// </summary>
        public int MinimumCommunicationInterval;

        /// <summary>
        /// Mandatory.
        /// Possible value are : 
        /// 1 2 3 4 5 6 7 8 9 10
        /// This parameter correspond to the maximum number of communication try that the driver WILL-DO a command before send a 'not responding' if device don't answer.
        /// </summary>
        public int NbCommTry;
        #endregion
    }
    #endregion
    #endregion

    #region Classe EndPoint

    /// <summary>
    /// Every typed getter here throws EndpointOutOfBoundException for both empty and unknown text,
    /// so all three security settings are mandatory.
    /// </summary>
    public class EndPoint
    {

        #region Properties XML unlimited
        [XmlIgnore]
        public EnumSecurityMode MessageSecurityMode
        {
            get
            {
                EnumSecurityMode returnedEnum;
                // Enum.TryParse is case-sensitive, so "sign" is rejected while "Sign" is accepted.
                if (!string.IsNullOrEmpty(StrMessageSecurityMode) && Enum.TryParse(StrMessageSecurityMode, out returnedEnum))
                {
                    return returnedEnum;
                }
                else
                {
                    throw new EndpointOutOfBoundException(StrMessageSecurityMode, "MessageSecurityMode");
                }
            }
            set
            {
                StrMessageSecurityMode = value.ToString();
            }
        }
        /// <summary>
        /// Mandatory.
        /// Possible value are : 
        /// None
        /// Sign
        /// SignAndEncrypt
        /// </summary>
        [XmlElement(ElementName = "MessageSecurityMode")]
        public string StrMessageSecurityMode { get; set; }
        [XmlIgnore]
        public EnumSecurityPolicy SecurityPolicy
        {
            get
            {
                EnumSecurityPolicy returnedEnum;
                if (!string.IsNullOrEmpty(StrSecurityPolicy) && Enum.TryParse(StrSecurityPolicy, out returnedEnum))
                {
                    return returnedEnum;
                }
                else
                {
                    throw new EndpointOutOfBoundException(StrSecurityPolicy, "SecurityPolicy");
                }
            }
            set
            {
                StrSecurityPolicy = value.ToString();
            }
        }
        /// <summary>
        /// Mandatory.
        /// Possible Values are :
        /// None
        /// Basic128Rsa15
        /// Basic256
        /// Basic256Sha256
        /// </summary>
        [XmlElement(ElementName = "SecurityPolicy")]
        public string StrSecurityPolicy { get; set; }
        [XmlIgnore]
        public EnumTransportProfil TransportProfile
        {
            get
            {
                EnumTransportProfil returnedEnum;
                // Hyphens are removed before matching, so "UA-Binary" becomes "UABinary". The
                // setter writes the enum name without a hyphen, and that still parses back to the
                // same value.
                if (!string.IsNullOrEmpty(StrTransportProfile) && Enum.TryParse(StrTransportProfile.Replace("-", string.Empty), out returnedEnum))
                {
                    return returnedEnum;
                }
                else
                {
                    throw new EndpointOutOfBoundException(StrTransportProfile, "TransportProfile");
                }
            }
            set
            {
                StrTransportProfile = value.ToString();
            }
        }
        /// <summary>
        /// Mandatory.
        /// Possible Values are :
        /// UA-Binary
        /// SOAP-XML
        /// SOAP-Binary
        /// SOAP-XMLBinary
        /// HTTPS-Binary
        /// </summary>
        [XmlElement(ElementName = "TransportProfile")]
        public string StrTransportProfile { get; set; }

        [XmlIgnore]
        public EnumIdentityToken[] UserEntityToken { get; set; }

        /// <summary>
        /// The XML form is a UserEntityToken element containing one Type element per token name,
        /// kept as raw text like the other settings.
        /// </summary>
        [XmlArray("UserEntityToken"),
            XmlArrayItem("Type")]
        public string[] StrUserEntityToken { get; set; }
        #endregion
    }
    #region Classe UserEntityToken
    /// <summary>
    /// Wraps a single token name read from a Type element, using the same
    /// raw-text-plus-typed-getter pattern.
    /// </summary>
    public class UserEntityToken
    {

        [XmlIgnore]
        public EnumIdentityToken Type
        {
            get
            {
                // A missing name throws MissingException; an unrecognized one throws
                // EndpointOutOfBoundException labelled "UserEntityToken".
                if (!string.IsNullOrEmpty(StrType))
                {
                    EnumIdentityToken type;
                    if (Enum.TryParse(StrType, out type))
                    {
                        return type;
                    }
                    else
                    {
                        throw new EndpointOutOfBoundException(StrType, "UserEntityToken");
                    }
                }
                else
                {
                    throw new MissingException();
                }
            }
            set
            {
                StrType = value.ToString();
            }
        }

        [XmlElement(ElementName = "Type")]
        public string StrType { get; set; }
    }
    #endregion
    #endregion

    #region Enum

    /// <summary>
    /// Several names share one value, so parsing any alias gives the same method. When a value has
    /// several names, the name Enum.ToString returns is not defined, so the AuthenticationMethod
    /// setter may store an alias, which still parses back to the same value.
    /// </summary>
    public enum EnumAuthenticationMethod { Challenge = 0, Password = 1, Authority = 2, None = 3,
        // Names used by the kernel for the same methods
        LocalPassword = Challenge, LocalPasswordSent = Password, Secured = Authority, SecurisedNetworkAuthentication = Authority }
    /// <summary>
    /// These names, or their numeric values, are what SerializableEquipment.Type accepts in the
    /// Type element.
    /// </summary>
    public enum EnumEquipmentType { S500 = 0, AS = 1, S4 = 2, DL = 3, NRTCP = 4, Supervisor = 5 }

    #region EnumIdentityToken
    /// <summary>
    /// Enum des types de pièce d'identité
    /// </summary>
    public enum EnumIdentityToken { Anonymous, UserName, X509 }
    #endregion

    #region EnumSecurityMode
    /// <summary>
    /// Enum des niveaux de sécurité.
    /// </summary>
    public enum EnumSecurityMode { None, Sign, SignAndEncrypt }
    #endregion

    #region EnumSecurityPolicy
    /// <summary>
    /// Enum des politiques de sécurité.
    /// </summary>
    public enum EnumSecurityPolicy { None, Basic128Rsa15, Basic256, Basic256Sha256 }
    #endregion

    #region TraceLevel
    /// <summary>
    /// Niveau de traces
    /// </summary>
    public enum EnumTraceLevel { Error, Warning, Information, Verbose };
    #endregion

    #region EnumTransportProfil
    /// <summary>
    /// Profil du transport utilisé.
    /// </summary>
    public enum EnumTransportProfil { UABinary, SOAPXML, SOAPBinary, SOAPXMLBinary, HTTPSBinary };
    #endregion
    #endregion
}
