/*
 * Holds a configuration that XmlSerializer reads from and writes to XML. Each scalar setting
 * exists twice: a string property bound to an XML element, and an XmlIgnore typed property that
 * parses that string every time it is read. The serializer only touches the strings, so a
 * malformed value never fails loading; the problem shows up only when the typed getter is read.
 * The numeric, boolean and enum getters in Parameters return a fixed default for null or empty
 * text and the parsed value when it is in range. Otherwise they throw a plain Exception whose
 * Data["DefaultValue"] holds a default. ClientId entries follow the same split, but they throw
 * client-specific exceptions, and which fields are required depends on the parsed
 * UserIdentityToken.
 */
using System;
using System.Xml.Serialization;

namespace Galdabex.Lansario.Application.Cooperate.ConfigurationManager
{
    /// <summary>
    /// Root settings object. The string Str* properties are what the XML holds, and the matching
    /// typed properties are the view the program reads. Reading a typed property can throw, so code
    /// that reads many settings in a row needs exception handling if it is to get past one bad
    /// entry.
    /// </summary>
    public class Parameters 
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object before it
        /// fills the Str* properties. Nothing is initialized here, so every string starts null, and
        /// the array properties stay null unless their elements appear in the XML.
        /// </summary>
        public Parameters()
        {
        }

        /// <summary>
        /// XmlIgnore keeps the typed view out of the XML so that only StrAckAlarm is serialized;
        /// the same pattern repeats for every pair below. Absent or empty text means true.
        /// </summary>
        [XmlIgnore()]
        public bool? AckAlarm
        {
            get
            {
                if (string.IsNullOrEmpty(StrAckAlarm))
                {
                    return true;
                }
                else
                {
                    bool value = false;
                    // bool.TryParse accepts "true" and "false" in any letter case, with
                    // surrounding whitespace allowed; text such as "1" or "yes" fails and takes
                    // the throwing branch.
                    if (bool.TryParse(StrAckAlarm, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        // The message is tab-separated: a literal "Parameter", then the setting
                        // name, then text quoting the raw value and the default. For example, the
                        // value "maybe" gives "...value [maybe] is out of bound...". The getter
                        // itself does not return the default here; it throws.
                        Exception exception = new Exception(string.Format("Parameter\tAckAlarm\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrAckAlarm, "true"));
                        // Exception.Data carries the default as a typed bool, so a handler can
                        // read Data["DefaultValue"] instead of parsing the message text.
                        exception.Data.Add("DefaultValue", true);
                        throw exception;
                    }
                }
            }
            set
            {
                // Assigning null leaves StrAckAlarm unchanged rather than clearing it, so a
                // previously stored value persists. True and false are stored as "True" and
                // "False", which bool.TryParse reads back.
                if (value != null)
                    StrAckAlarm = value.ToString();
                else
                    return;
            }
        }
        /// <summary>
        /// The XML element keeps the raw text exactly as written, so an invalid value survives a
        /// load-and-save cycle untouched unless the typed setter is used.
        /// </summary>
        [XmlElement("AckAlarm")]
        public string StrAckAlarm { get; set; }

        /// <summary>
        /// Empty text means EnumAuthenticationMethod.None.
        /// </summary>
        [XmlIgnore()]
        public EnumAuthenticationMethod AuthenticationMethod
        {
            get
            {
                EnumAuthenticationMethod authmet;
                if (string.IsNullOrEmpty(StrAuthenticationMethod))
                {
                    return EnumAuthenticationMethod.None;
                }
                else
                {
                    // Enum.TryParse without the ignoreCase argument matches member names
                    // case-sensitively. It also accepts numeric text such as "3" even when no
                    // member has that value, so such text is returned as an enum value instead of
                    // reaching the throw.
                    bool value = Enum.TryParse(StrAuthenticationMethod, out authmet);
                    if (value == true)
                    {
                        return authmet;
                    }
                    else
                    {
                        // The default appears as the text "None" in the message but is stored as
                        // the enum value in Data.
                        Exception exception = new Exception(string.Format("Parameter\tAuthenticationMethod\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrAuthenticationMethod, "None"));
                        exception.Data.Add("DefaultValue", EnumAuthenticationMethod.None);
                        throw exception;
                    }
                }
            }
            set
            {
                // The non-nullable enum setter always writes, storing the member name, or the
                // number for a value that is not a defined member.
                StrAuthenticationMethod = value.ToString();
            }
        }
        [XmlElement("AuthenticationMethod")]
        public string StrAuthenticationMethod { get; set; }


        /// <summary>
        /// Only null selects the built-in certificate name. An empty string, which is what an empty
        /// XML element yields, is returned as is, unlike DirectoryCA and Password, which treat
        /// empty and null alike.
        /// </summary>
        [XmlIgnore()]
        public string Certificate
        {
            get
            {
                if (StrCertificate == null)
                {
                    return "scada.OPCUA";
                }
                else
                    return StrCertificate;
            }
            set
            {
                StrCertificate = value;
            }
        }
        [XmlElement("Certificate")]
        public string StrCertificate { get; set; }


        /// <summary>
        /// Null is normalized to string.Empty, so callers never see null; this getter has no
        /// validation and no throw path.
        /// </summary>
        [XmlIgnore()]
        public string DirectoryCA
        {
            get
            {
                if (string.IsNullOrEmpty(StrDirectoryCA))
                    return string.Empty;
                else
                    return StrDirectoryCA;

            }
            set
            {
                StrDirectoryCA = value;
            }
        }
        [XmlElement("DirectoryCA")]
        public string StrDirectoryCA { get; set; }


        /// <summary>
        /// Same normalization as DirectoryCA: null or empty becomes string.Empty, and any other
        /// text is returned and stored exactly as given.
        /// </summary>
        [XmlIgnore()]
        public string Password
        {
            get
            {
                if (string.IsNullOrEmpty(StrPassword))
                    return string.Empty;
                else
                    return StrPassword;
            }
            set
            {
                StrPassword = value;
            }
        }
        [XmlElement("Password")]
        public string StrPassword { get; set; }


        /// <summary>
        /// Stored in seconds but returned in milliseconds.
        /// </summary>
        [XmlIgnore()]
        public int? FrameTimeout
        {
            get
            {
                // Empty text yields 15000, which is 15 seconds already converted to milliseconds.
                if (string.IsNullOrEmpty(StrFrameTimeout))
                    return 15000;

                int value = 0;
                // The accepted range is 1 to 60 seconds inclusive. int.TryParse allows surrounding
                // whitespace and a sign, so " 20 " passes, while "20s", "0" and "61" throw.
                if (int.TryParse(StrFrameTimeout, out value) == true && (value > 0 && value <= 60))
                {
                    // Worked example: stored "20" returns 20 * 1000 = 20000. The setter writes its
                    // argument back unchanged, so a value assigned through it must be in seconds
                    // to pass the range check above.
                    return value * 1000;
                }
                else
                {
                    // Data["DefaultValue"] here is 15, in seconds, while the empty-text path
                    // returns 15000, in milliseconds; a handler that uses the Data value gets the
                    // unconverted unit.
                    Exception exception = new Exception(string.Format("Parameter\tFrameTimeout\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrFrameTimeout, 15));
                    exception.Data.Add("DefaultValue", 15);
                    throw exception;
                }
            }
            set
            {
                // For int? setters a null argument is not skipped: Nullable<int>.ToString()
                // returns an empty string, which the getter then reads as the default.
                StrFrameTimeout = value.ToString();
            }
        }
        [XmlElement("FrameTimeout")]
        public string StrFrameTimeout { get; set; }

        /// <summary>
        /// A value in milliseconds, returned without conversion; the default is 1000.
        /// </summary>
        [XmlIgnore()]
        public int? HistoNotifDelay
        {
            get
            {
                if (string.IsNullOrEmpty(StrHistoNotifDelay))
                    return 1000;

                int value = 0;
                // The lower bound is exclusive, so 50 throws and 51 is the smallest accepted
                // value; 60000 is still accepted.
                if (int.TryParse(StrHistoNotifDelay, out value) == true && (value > 50 && value <= 60000))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tHistoNotifDelay\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrHistoNotifDelay, 1000));
                    exception.Data.Add("DefaultValue", 1000);
                    throw exception;
                }
            }
            set
            {
                StrHistoNotifDelay = value.ToString();
            }
        }
        [XmlElement("HistoNotifDelay")]
        public string StrHistoNotifDelay { get; set; }

        /// <summary>
        /// Empty text means false, the opposite default from AckAlarm.
        /// </summary>
        [XmlIgnore()]
        public bool? IdentifyBySerialNumber
        {
            get
            {
                // As with AckAlarm, the text goes through bool.TryParse, so only "true" or "false"
                // in any case avoids the throw.
                if (string.IsNullOrEmpty(StrIdentifyBySerialNumber))
                {
                    return false;
                }
                else
                {
                    bool value = false;
                    if (bool.TryParse(StrIdentifyBySerialNumber, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tIdentifyBySerialNumber\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrIdentifyBySerialNumber, "false"));
                        exception.Data.Add("DefaultValue", false);
                        throw exception;
                    }
                }

            }
            set
            {
                // As with AckAlarm, null is ignored and the stored text is kept.
                if (value != null)
                    StrIdentifyBySerialNumber = value.ToString();
                else
                    return;
            }
        }
        [XmlElement("IdentifyBySerialNumber")]
        public string StrIdentifyBySerialNumber { get; set; }


        /// <summary>
        /// Default 5 when the text is empty.
        /// </summary>
        [XmlIgnore()]
        public int? InactivityTime
        {
            get
            {
                if (string.IsNullOrEmpty(StrInactivityTime))
                    return 5;

                int value = 0;
                // The range is 1 to 60 inclusive; it is written with >= 1 here instead of > 0,
                // which means the same thing for integers.
                if (int.TryParse(StrInactivityTime, out value) == true && (value >= 1 && value <= 60))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tInactivityTime\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrInactivityTime, 5));
                    exception.Data.Add("DefaultValue", 5);
                    throw exception;
                }
            }
            set
            {
                StrInactivityTime = value.ToString();
            }
        }
        [XmlElement("InactivityTime")]
        public string StrInactivityTime { get; set; }

        /// <summary>
        /// Default 60; accepts 1 to 99999.
        /// </summary>
        [XmlIgnore()]
        public int? IPTestPeriod
        {
            get
            {
                if (string.IsNullOrEmpty(StrIPTestPeriod))
                    return 60;

                int value = 0;
                if (int.TryParse(StrIPTestPeriod, out value) == true && (value > 0 && value <= 99999))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tIPTestPeriod\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrIPTestPeriod, 60));
                    exception.Data.Add("DefaultValue", 60);
                    throw exception;
                }
            }
            set
            {
                StrIPTestPeriod = value.ToString();
            }
        }

        [XmlElement("IPTestPeriod")]
        public string StrIPTestPeriod { get; set; }


        /// <summary>
        /// Default 100; accepts 1 to 250, so "0" and "251" throw.
        /// </summary>
        [XmlIgnore()]
        public int? MaxHistoFrames
        {
            get
            {
                if (string.IsNullOrEmpty(StrMaxHistoFrames))
                    return 100;

                int value = 0;
                if (int.TryParse(StrMaxHistoFrames, out value) == true && (value > 0 && value <= 250))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tMaxHistoFrames\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrMaxHistoFrames, 100));
                    exception.Data.Add("DefaultValue", 100);
                    throw exception;
                }
            }
            set
            {
                StrMaxHistoFrames = value.ToString();
            }
        }
        [XmlElement("MaxHistoFrames")]
        public string StrMaxHistoFrames { get; set; }


        /// <summary>
        /// Default 50; accepts 1 to 1000.
        /// </summary>
        [XmlIgnore()]
        public int? MaxIncomingIPConnection
        {
            get
            {
                if (string.IsNullOrEmpty(StrMaxIncomingIPConnection))
                    return 50;

                int value = 0;
                if (int.TryParse(StrMaxIncomingIPConnection, out value) == true && (value > 0 && value <= 1000))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tMaxIncomingIPConnection\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrMaxIncomingIPConnection, 50));
                    exception.Data.Add("DefaultValue", 50);
                    throw exception;
                }
            }
            set
            {
                StrMaxIncomingIPConnection = value.ToString();
            }
        }
        [XmlElement("MaxIncomingIPConnection")]
        public string StrMaxIncomingIPConnection { get; set; }

        /// <summary>
        /// Default 10; accepts 1 to 200.
        /// </summary>
        [XmlIgnore()]
        public int? MaxOutgoingIPConnection
        {
            get
            {
                if (string.IsNullOrEmpty(StrMaxOutgoingIPConnection))
                    return 10;

                int value = 0;
                if (int.TryParse(StrMaxOutgoingIPConnection, out value) == true && (value > 0 && value <= 200))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tMaxOutgoingIPConnection\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrMaxOutgoingIPConnection, 10));
                    exception.Data.Add("DefaultValue", 10);
                    throw exception;
                }
            }
            set
            {
                StrMaxOutgoingIPConnection = value.ToString();
            }
        }
        [XmlElement("MaxOutgoingIPConnection")]
        public string StrMaxOutgoingIPConnection { get; set; }

        /// <summary>
        /// Default 3; accepts 1 to 10.
        /// </summary>
        [XmlIgnore()]
        public int? NbFrameTry
        {
            get
            {
                if (string.IsNullOrEmpty(StrNbFrameTry))
                    return 3;

                int value = 0;
                if (int.TryParse(StrNbFrameTry, out value) == true && (value > 0 && value <= 10))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tNbFrameTry\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrNbFrameTry, 3));
                    exception.Data.Add("DefaultValue", 3);
                    throw exception;
                }
            }
            set
            {
                StrNbFrameTry = value.ToString();
            }
        }
        [XmlElement("NbFrameTry")]
        public string StrNbFrameTry { get; set; }

        /// <summary>
        /// Default 1. Only 1, 2, 3 and 4 pass the range check; any other number throws.
        /// </summary>
        [XmlIgnore()]
        public int? PCNumber
        {
            get
            {
                if (string.IsNullOrEmpty(StrPCNumber))
                    return 1;

                int value = 0;
                if (int.TryParse(StrPCNumber, out value) == true && (value > 0 && value <= 4))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tPCNumber\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrPCNumber, 1));
                    exception.Data.Add("DefaultValue", 1);
                    throw exception;
                }
            }
            set
            {
                StrPCNumber = value.ToString();
            }
        }
        [XmlElement("PCNumber")]
        public string StrPCNumber { get; set; }

        /// <summary>
        /// Unlike most numeric settings here, this property is a plain int, so its setter always
        /// writes a number and can never store empty text.
        /// </summary>
        [XmlIgnore()]
        public int PortNumber
        {
            get
            {
                if (string.IsNullOrEmpty(StrPortNumber))
                    return 502;

                int value = 0;
                // The port range is 0 to 65535 inclusive, so "0" is accepted and returned; empty
                // text yields 502.
                if (int.TryParse(StrPortNumber, out value) == true
                    && (value >= 0 && value <= 65535))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tPortNumber\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrPortNumber, 502));
                    exception.Data.Add("DefaultValue", 502);
                    throw exception;
                }
            }
            set
            {
                StrPortNumber = value.ToString();
            }
        }
        [XmlElement("PortNumber")]
        public string StrPortNumber { get; set; }

        /// <summary>
        /// Same bounds as PortNumber but with its own default of 802. The type is nullable, and
        /// assigning null stores empty text, which brings back that default.
        /// </summary>
        [XmlIgnore()]
        public int? PortNumberSecure
        {
            get
            {
                if (string.IsNullOrEmpty(StrPortNumberSecure))
                {
                    return 802;
                }
                else
                {
                    int value = 0;
                    if (int.TryParse(StrPortNumberSecure, out value) == true
                    && (value >= 0 && value <= 65535))
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tPortNumberSecure\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrPortNumberSecure, 802));
                        exception.Data.Add("DefaultValue", 802);
                        throw exception;
                    }
                }
            }
            set
            {
                StrPortNumberSecure = value.ToString();
            }
        }
        [XmlElement("PortNumberSecure")]
        public string StrPortNumberSecure { get; set; }

        /// <summary>
        /// Empty text means false. The checks are written in reverse order compared with AckAlarm
        /// but behave the same way.
        /// </summary>
        [XmlIgnore()]
        public bool Redundancy
        {
            get
            {
                if (!string.IsNullOrEmpty(StrRedundancy))
                {
                    bool value = false;
                    if (bool.TryParse(StrRedundancy, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tRedundancy\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrRedundancy, "false"));
                        exception.Data.Add("DefaultValue", false);
                        throw exception;
                    }
                }
                else
                    return false;
            }
            set
            {
                StrRedundancy = value.ToString();
            }
        }

        [XmlElement("Redundancy")]
        public string StrRedundancy { get; set; }


        /// <summary>
        /// Empty text means true. The property is non-nullable, so the setter stores "True" or
        /// "False" every time.
        /// </summary>
        [XmlIgnore()]
        public bool SetDateTime
        {
            get
            {
                if (!string.IsNullOrEmpty(StrSetDateTime))
                {
                    bool value = false;
                    if (bool.TryParse(StrSetDateTime, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tSetDateTime\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrSetDateTime, "true"));
                        exception.Data.Add("DefaultValue", true);
                        throw exception;
                    }
                }
                else
                    return true;
            }
            set
            {
                StrSetDateTime = value.ToString();
            }
        }
        [XmlElement("SetDateTime")]
        public string StrSetDateTime { get; set; }


        /// <summary>
        /// Accepts 1 to 1440 and defaults to 5 when empty; the exception's Data default is also 5.
        /// </summary>
        [XmlIgnore()]
        public int SaveContextDelay
        {
            get
            {
                if (!string.IsNullOrEmpty(StrSaveContextDelay))
                {
                    int value = 0;
                    if (int.TryParse(StrSaveContextDelay, out value) == true && (value > 0 && value <= 1440))
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tSaveContextDelay\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrSaveContextDelay, 5));
                        exception.Data.Add("DefaultValue", 5);
                        throw exception;
                    }
                }
                else
                    return 5;
            }
            set
            {
                StrSaveContextDelay = value.ToString();
            }
        }
        [XmlElement("SaveContextDelay")]
        public string StrSaveContextDelay { get; set; }

        /// <summary>
        /// Returned as one string with no splitting; null or empty becomes string.Empty.
        /// </summary>
        [XmlIgnore()]
        public string AlternativeDomains
        {
            get
            {
                if (!string.IsNullOrEmpty(StrAlternativeDomains))
                    return StrAlternativeDomains;
                else
                    return string.Empty;
            }
            set
            {
                StrAlternativeDomains = value;
            }
        }
        [XmlElement("AlternativeDomains")]
        public string StrAlternativeDomains { get; set; }

        /// <summary>
        /// Default 25; accepts 1 to 30.
        /// </summary>
        [XmlIgnore()]
        public int? TraceFileSize
        {
            get
            {
                if (string.IsNullOrEmpty(StrTraceFileSize))
                    return 25;

                int value = 0;
                if (int.TryParse(StrTraceFileSize, out value) == true && (value > 0 && value <= 30))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tTraceFileSize\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrTraceFileSize, 25));
                    exception.Data.Add("DefaultValue", 25);
                    throw exception;
                }
            }
            set
            {
                StrTraceFileSize = value.ToString();
            }
        }
        [XmlElement("TraceFileSize")]
        public string StrTraceFileSize { get; set; }
        /// <summary>
        /// Empty text means EnumTraceLevel.Warning. Parsing follows the same Enum.TryParse rules as
        /// AuthenticationMethod: names are case-sensitive and numeric text is accepted.
        /// </summary>
        [XmlIgnore()]
        public EnumTraceLevel TraceLevel
        {
            get
            {
                EnumTraceLevel Etra;
                if (string.IsNullOrEmpty(StrTraceLevel))
                    return EnumTraceLevel.Warning;

                if (Enum.TryParse(StrTraceLevel, out Etra) == true)
                {
                    return Etra;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tTraceLevel\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrTraceLevel, "Warning"));
                    exception.Data.Add("DefaultValue", EnumTraceLevel.Warning);
                    throw exception;
                }
            }
            set
            {
                StrTraceLevel = value.ToString();
            }
        }
        [XmlElement("TraceLevel")]
        public string StrTraceLevel { get; set; }


        /// <summary>
        /// Default 5; accepts 1 to 10.
        /// </summary>
        [XmlIgnore()]
        public int TraceNumberOfFiles
        {
            get
            {
                if (string.IsNullOrEmpty(StrTraceNumberOfFiles))
                    return 5;

                int value = 0;
                if (int.TryParse(StrTraceNumberOfFiles, out value) == true && (value > 0 && value <= 10))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tTraceNumberOfFiles\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                 StrTraceNumberOfFiles, 5));
                    exception.Data.Add("DefaultValue", 5);
                    throw exception;
                }
            }
            set
            {
                StrTraceNumberOfFiles = value.ToString();
            }
        }
        [XmlElement("TraceNumberOfFiles")]
        public string StrTraceNumberOfFiles { get; set; }


        /// <summary>
        /// Default 10; accepts 1 to 999.
        /// </summary>
        [XmlIgnore()]
        public int WatchdogLifeDelay
        {
            get
            {
                if (string.IsNullOrEmpty(StrWatchdogLifeDelay))
                    return 10;

                int value = 0;
                if (int.TryParse(StrWatchdogLifeDelay, out value) == true && (value > 0 && value <= 999))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tWatchdogLifeDelay\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrWatchdogLifeDelay, 10));
                    exception.Data.Add("DefaultValue", 10);
                    throw exception;
                }
            }
            set
            {
                StrWatchdogLifeDelay = value.ToString();
            }
        }
        [XmlElement("WatchdogLifeDelay")]
        public string StrWatchdogLifeDelay { get; set; }


        /// <summary>
        /// Default 3; accepts 1 to 10.
        /// </summary>
        [XmlIgnore()]
        public int WatchdogLifeNbLost
        {
            get
            {
                if (string.IsNullOrEmpty(StrWatchdogLifeNbLost))
                    return 3;

                int value = 0;
                if (int.TryParse(StrWatchdogLifeNbLost, out value) == true && (value > 0 && value <= 10))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tWatchdogLifeNbLost\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
             StrWatchdogLifeNbLost, 3));
                    exception.Data.Add("DefaultValue", 3);
                    throw exception;
                }
            }
            set
            {
                StrWatchdogLifeNbLost = value.ToString();
            }
        }
        [XmlElement("WatchdogLifeNbLost")]
        public string StrWatchdogLifeNbLost { get; set; }

        /// <summary>
        /// Default 100 when the text is empty.
        /// </summary>
        [XmlIgnore()]
        public int MaxClientConnection
        {
            get
            {
                if (string.IsNullOrEmpty(StrMaxClientConnection))
                    return 100;

                int value = 0;
                // The default equals the upper bound, so any text from "1" to "100" is accepted
                // and "101" throws.
                if (int.TryParse(StrMaxClientConnection, out value) == true && (value > 0 && value <= 100))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tMaxClientConnection\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrMaxClientConnection, 100));
                    exception.Data.Add("DefaultValue", 100);
                    throw exception;
                }
            }
            set
            {
                StrMaxClientConnection = value.ToString();
            }
        }

        [XmlElement("MaxClientConnection")]
        public string StrMaxClientConnection { get; set; }

        /// <summary>
        /// Held and returned in milliseconds with no unit conversion, unlike FrameTimeout and
        /// ConnectionTimeout.
        /// </summary>
        [XmlIgnore()]
        public int MaxSessionTimeout
        {
            get
            {
                if (string.IsNullOrEmpty(StrMaxSessionTimeout))
                    return 600000;

                int value = 0;
                // The range is 60000 to 3600000 ms inclusive, since 1000 * 60 is one minute and
                // 1000 * 60 * 60 is one hour. So "600000" (ten minutes, the default) passes and
                // "59999" throws.
                if (int.TryParse(StrMaxSessionTimeout, out value) == true && (value >= 1000 * 60 && value <= 1000 * 60 * 60))
                {
                    return value;
                }
                else
                {
                    Exception exception = new Exception(string.Format("Parameter\tMaxSessionTimeout\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                 StrMaxSessionTimeout, 600000));
                    exception.Data.Add("DefaultValue", 600000);
                    throw exception;
                }
            }
            set
            {
                StrMaxSessionTimeout = value.ToString();
            }
        }
        [XmlElement("MaxSessionTimeout")]
        public string StrMaxSessionTimeout { get; set; }


        /// <summary>
        /// Empty text means false; null assignments are ignored, as for the other bool? settings.
        /// </summary>
        [XmlIgnore()]
        public bool? BadQualityOnCommunicationFailure
        {
            get
            {
                if (string.IsNullOrEmpty(StrBadQualityOnCommunicationFailure))
                {
                    return false;
                }
                else
                {
                    bool value = false;
                    if (bool.TryParse(StrBadQualityOnCommunicationFailure, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tBadQualityOnCommunicationFailure\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                StrBadQualityOnCommunicationFailure, "false"));
                        exception.Data.Add("DefaultValue", false);
                        throw exception;
                    }
                }
            }
            set
            {
                if (value != null)
                    StrBadQualityOnCommunicationFailure = value.ToString();
                else
                    return;
            }
        }
        [XmlElement("BadQualityOnCommunicationFailure")]
        public string StrBadQualityOnCommunicationFailure { get; set; }


        /// <summary>
        /// Empty text means true; unparsable text throws with a default of true.
        /// </summary>
        [XmlIgnore()]
        public bool? RestartOnConfigurationReceived
        {
            get
            {
                if (string.IsNullOrEmpty(StrRestartOnConfigurationReceived))
                {
                    return true;
                }
                else
                {
                    bool value = false;
                    if (bool.TryParse(StrRestartOnConfigurationReceived, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tRestartOnConfigurationReceived\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrRestartOnConfigurationReceived, "true"));
                        exception.Data.Add("DefaultValue", true);
                        throw exception;
                    }
                }

            }
            set
            {
                if (value != null)
                    StrRestartOnConfigurationReceived = value.ToString();
                else
                    return;
            }
        }
        [XmlElement("RestartOnConfigurationReceived")]
        public string StrRestartOnConfigurationReceived { get; set; }

        /// <summary>
        /// Stored in seconds and returned in milliseconds, like FrameTimeout.
        /// </summary>
        [XmlIgnore()]
        public int? ConnectionTimeout
        {
            get
            {
                if (string.IsNullOrEmpty(StrConnectionTimeout))
                    return 22000;

                int value = 0;
                // Accepts 1 to 22 seconds: " 5 " returns 5000, while "0" and "23" throw.
                if (int.TryParse(StrConnectionTimeout, out value) == true && (value > 0 && value <= 22))
                {
                    return value * 1000;
                }
                else
                {
                    // Data["DefaultValue"] is 22, in seconds, while empty text returns 22000, in
                    // milliseconds.
                    Exception exception = new Exception(string.Format("Parameter\tConnectionTimeout\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                        StrConnectionTimeout, 22));
                    exception.Data.Add("DefaultValue", 22);
                    throw exception;
                }
            }
            set
            {
                StrConnectionTimeout = value.ToString();
            }
        }
        [XmlElement("ConnectionTimeout")]
        public string StrConnectionTimeout { get; set; }

        /// <summary>
        /// Empty text means true; null assignments leave the stored text untouched.
        /// </summary>
        [XmlIgnore()]
        public bool? SendGoodMoreData
        {
            get
            {
                if (string.IsNullOrEmpty(StrSendGoodMoreData))
                {
                    return true;
                }
                else
                {
                    bool value = false;
                    if (bool.TryParse(StrSendGoodMoreData, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        Exception exception = new Exception(string.Format("Parameter\tSendGoodMoreData\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter",
                            StrSendGoodMoreData, "true"));
                        exception.Data.Add("DefaultValue", true);
                        throw exception;
                    }
                }
            }
            set
            {
                if (value != null)
                    StrSendGoodMoreData = value.ToString();
                else
                    return;
            }
        }
        [XmlElement("SendGoodMoreData")]
        public string StrSendGoodMoreData { get; set; }

        /// <summary>
        /// XmlArray without a name uses the property name as the wrapper element, and items are
        /// written under the element type's default name. A missing wrapper leaves the array null.
        /// </summary>
        [XmlArray()]
        public EndPoint[] Endpoints { get; set; }


        /// <summary>
        /// Each ClientId inside is validated only when its typed properties are read, not when the
        /// array is loaded.
        /// </summary>
        [XmlArray()]
        public ClientId[] Clients { get; set; }

        /// <summary>
        /// Wrapper element IPAddresses with one IPAddress child per entry; the entries stay plain
        /// strings and are not parsed here.
        /// </summary>
        [XmlArray("IPAddresses"), XmlArrayItem("IPAddress")]
        public string[] IPAddresses { get; set; }

        /// <summary>
        /// The wrapper is named UserIdentityToken and each entry is a Type element, so the XML
        /// names differ from the property name.
        /// </summary>
        [XmlArray("UserIdentityToken"), XmlArrayItem("Type")]
        public string[] UserIdentityTokens { get; set; }

    }

    /// <summary>
    /// One client entry. Its typed getters throw ClientMissingException or
    /// ClientOutOfBoundException, always passing StrName first. Several of them read
    /// UserIdentityToken first, so a missing or unparsable token makes Certificate, Name, Password
    /// and UserName throw before their own checks run.
    /// </summary>
    public class ClientId
    {

        [XmlIgnore()]
        public string Certificate
        {
            get
            {
                // A certificate is required only for X509 clients; for other token types, null or
                // empty text is returned as is.
                if (UserIdentityToken == EnumIdentityToken.X509 && string.IsNullOrEmpty(StrCertificate))
                {
                    throw new ClientMissingException(StrName, "Certificate");
                }
                else
                    return StrCertificate;
            }
            // Setters here assign raw text without validation; all checks happen only on read.
            set
            {
                StrCertificate = value;
            }
        }
        [XmlElement("Certificate")]
        public string StrCertificate { get; set; }
        [XmlElement("Name")]
        public string StrName { get; set; }

        /// <summary>
        /// Name is required only for UserName clients, but the character check below applies to
        /// every token type.
        /// </summary>
        [XmlIgnore()]
        public string Name
        {
            get
            {
                // StrName is passed as the client argument even though it is empty here, so the
                // exception receives null or an empty string for it.
                if (UserIdentityToken == EnumIdentityToken.UserName && string.IsNullOrEmpty(StrName))
                {
                    throw new ClientMissingException(StrName, "Name");
                }
                // A new Regex is built on every read of Name.
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[a-z]|[A-Z]|[0-9]|\\-|_");//\\-|_  ...a ou z ou A ou Z ou 0 ou 9 ou - ou _    non accetté:  * @ ^°§%µ$£)[(,; ?:/!*¨^¤.
                // The pattern matches one allowed character at a time, so the match count equals
                // the length only if every character is allowed. "plc_01" gives 6 matches for 6
                // characters and is returned; "plc 01" gives 5 for 6 and throws. Null counts as an
                // empty string (0 = 0), so a null name is returned for non-UserName clients.
                // Accented letters fail the check.
                if (rx.Matches(StrName ?? string.Empty).Count == (StrName ?? string.Empty).Length)
                {
                    return StrName;
                }
                else
                {
                    throw new ClientOutOfBoundException(StrName, "Name", StrName);
                }
            }
            set
            {
                StrName = value;
            }
        }
        [XmlElement("Password")]
        public string StrPassword { get; set; }

        [XmlIgnore()]
        public string Password
        {
            get
            {
                // A missing password for a UserName client raises ClientOutOfBoundException
                // carrying the raw null or empty value, not ClientMissingException as Certificate
                // and Name do.
                if (UserIdentityToken == EnumIdentityToken.UserName && string.IsNullOrEmpty(StrPassword))
                {
                    throw new ClientOutOfBoundException(StrName, "Password", StrPassword);
                }
                else
                    return StrPassword;
            }
            set
            {
                StrPassword = value;
            }
        }

        /// <summary>
        /// Unlike Parameters.Redundancy, this value has no default: empty text throws as well.
        /// </summary>
        [XmlIgnore()]
        public bool Redundancy
        {
            get
            {
                if (!string.IsNullOrEmpty(StrRedundancy))
                {
                    bool value = false;
                    if (bool.TryParse(StrRedundancy, out value) == true)
                    {
                        return value;
                    }
                    else
                    {
                        throw new ClientOutOfBoundException(StrName, "Redundancy", StrRedundancy);
                    }
                }
                else
                {
                    // Null or empty text lands here, with the same exception as unparsable text.
                    throw new ClientOutOfBoundException(StrName, "Redundancy", StrRedundancy);
                }
            }
            set
            {
                // Writes "True" or "False", which the getter accepts.
                StrRedundancy = value.ToString();
            }
        }
        [XmlElement("Redundancy")]
        public string StrRedundancy { get; set; }


        /// <summary>
        /// Required for every client: empty text and unparsable text both throw, and the parsed
        /// value decides which other fields are mandatory.
        /// </summary>
        [XmlIgnore()]
        public EnumIdentityToken UserIdentityToken
        {
            get
            {
                EnumIdentityToken authmet;
                // The empty check runs first, so Enum.TryParse only sees non-empty text. Parsing
                // is case-sensitive and also accepts numbers, as in
                // Parameters.AuthenticationMethod.
                if (!string.IsNullOrEmpty(StrUserIdentityToken) && Enum.TryParse(StrUserIdentityToken, out authmet) == true)
                {
                    return authmet;
                }
                else
                    throw new ClientOutOfBoundException(StrName, "UserIdentityToken", StrUserIdentityToken);
            }
            set
            {
                // Stores the member name, so a token set in code reads back as the same member.
                StrUserIdentityToken = value.ToString();
            }
        }
        [XmlElement("UserIdentityToken")]
        public string StrUserIdentityToken { get; set; }

        /// <summary>
        /// Required for UserName clients, and separate from Name, whose text is the first argument
        /// of every exception in this class.
        /// </summary>
        [XmlIgnore()]
        public string UserName
        {
            get
            {
                // Same rule as Password: ClientOutOfBoundException carrying the null or empty
                // value.
                if (UserIdentityToken == EnumIdentityToken.UserName && string.IsNullOrEmpty(StrUserName))
                {
                    throw new ClientOutOfBoundException(StrName, "UserName", StrUserName);
                }
                else
                    return StrUserName;
            }
            set
            {
                StrUserName = value;
            }
        }
        [XmlElement("UserName")]
        public string StrUserName { get; set; }
    }

}
