/*
 * Defines exceptions that report rejected or defaulted configuration entries. They cover an
 * unreadable file, out-of-range or missing parameters, prohibited characters, duplicate names,
 * addresses and serial numbers, and link limits. Each type stores the offending names and values
 * in fields and overrides Message to build its own text, so a message given to the base Exception
 * is never what Message returns. Most messages are tab-separated: a category such as Equipment,
 * Link or ClientId, then a parameter name, then a sentence. Three types also expose warning
 * templates whose placeholders the caller fills.
 */
using System;

namespace Galdabex.Lansario.Application.Cooperate.ConfigurationManager
{
    public class FailedToReadException : System.Exception
    {
        /// <summary>
        /// Used when no underlying error exists, as when the configuration file is absent. Message
        /// still returns the fixed text.
        /// </summary>
        public FailedToReadException()
        {
        }
        /// <summary>
        /// "All\tFailed to read configuration file."
        /// </summary>
        public FailedToReadException(System.Exception inner, string message = "All\tFailed to read configuration file.") : base(message, inner)
        {
        }

        public override string Message { get { return "All\tFailed to read configuration file."; } }
    }

    public class EndpointOutOfBoundException : System.Exception
    {
        public string ParameterName;
        public string ParameterValue;

        /// <summary>
        /// Holds the same text that Message formats inline: {0} takes the parameter name and {1}
        /// its value.
        /// </summary>
        public static string ErrorMessage = "Endpoint\t{0}\tThis parameter's value [{1}] is out of bound, so the endpoint is rejected.";

        public EndpointOutOfBoundException()
        {
        }

        /// <summary>
        /// Takes the value before the name, while Message prints the name first. For example,
        /// ("70000", "Port") gives "Endpoint\tPort\tThis parameter's value [70000] is out of
        /// bound...".
        /// </summary>
        public EndpointOutOfBoundException(string p_ParameterValue, string p_ParameterName)
        {
            ParameterValue = p_ParameterValue;
            ParameterName = p_ParameterName;
        }

        public override string Message { get { return string.Format("Endpoint\t{0}\tThis parameter's value [{1}] is out of bound, so the endpoint is rejected.", ParameterName, ParameterValue); } }
    }

    public class UserIdentityTokenException : System.Exception
    {
        public string ParameterName;
        public string ParameterValue;

        public static string ErrorMessage = "UserIdentityToken\t{0}\tThis parameter's value [{1}] is out of bound, so the {0} is rejected.";

        public UserIdentityTokenException()
        {
        }

        /// <summary>
        /// Same argument order as EndpointOutOfBoundException: value first, then name.
        /// </summary>
        public UserIdentityTokenException(string p_ParameterValue, string p_ParameterName)
        {
            ParameterValue = p_ParameterValue;
            ParameterName = p_ParameterName;
        }

        /// <summary>
        /// {0} appears twice, so the parameter name also ends the sentence. Name "PolicyId" with
        /// value "x" yields "...value [x] is out of bound, so the PolicyId is rejected."
        /// </summary>
        public override string Message { get { return string.Format("UserIdentityToken\t{0}\tThis parameter's value [{1}] is out of bound, so the {0} is rejected.", ParameterName, ParameterValue); } }
    }

    public class MissingException : System.Exception
    {
        public string EquipmentName;
        public string ParameterName;

        public MissingException()
        {
        }

        public MissingException(string p_EquipmentName, string p_ParameterName)
        {
            EquipmentName = p_EquipmentName;
            ParameterName = p_ParameterName;
        }

        /// <summary>
        /// Returns the template itself with {0} and {1} unfilled, and reads neither stored field.
        /// {0} sits where the parameter name goes and {1} inside the device brackets.
        /// </summary>
        public override string Message { get { return "Equipment\t{0}\tThis parameter is missing, so the device [{1}] is rejected."; } }
    }

    public class LinkMissingException : System.Exception
    {
        public string EquipmentName;
        public string ParameterName;

        /// <summary>
        /// Records only the parameter name and leaves EquipmentName null.
        /// </summary>
        public LinkMissingException(string p_ParameterName)
        {
            ParameterName = p_ParameterName;
        }

        public LinkMissingException(string p_EquipmentName, string p_ParameterName)
        {
            EquipmentName = p_EquipmentName;
            ParameterName = p_ParameterName;
        }

        /// <summary>
        /// Returns an unformatted template: {0} for the quoted parameter name and {1} for the
        /// device the link comes from.
        /// </summary>
        public override string Message { get { return "Link\t'{0}'\tThis parameter is missing, so the link from device [{1}] is rejected."; } }
        /// <summary>
        /// Has three slots: {0} the parameter, {1} the device and {2} the default used instead.
        /// string.Format with fewer than three arguments throws FormatException.
        /// </summary>
        public string MessageWarning { get { return "Link\t{0}\tThis parameter is missing, so the default value [{2}] is used for this parameter, for link from device [{1}]"; } }
    }

    public class ClientMissingException : System.Exception
    {
        public string ClientName;
        public string ParameterName;

        public ClientMissingException()
        {
        }

        public ClientMissingException(string p_ClientName, string p_ParameterName)
        {
            ClientName = p_ClientName;
            ParameterName = p_ParameterName;
        }

        /// <summary>
        /// Prints the parameter name first. ClientName "C1" with ParameterName "Timeout" gives
        /// "ClientId\tTimeout\tThis parameter is missing, so the client [C1] is rejected."
        /// </summary>
        public override string Message { get { return string.Format("ClientId\t{0}\tThis parameter is missing, so the client [{1}] is rejected.", ParameterName, ClientName); } }
    }

    public class ProhibitedCharactersException : System.Exception
    {
        /// <summary>
        /// These fields are private, so a handler sees them only through Message.
        /// </summary>
        private string EquipmentName;
        private string ParameterName;
        private string ParameterValue;

        public ProhibitedCharactersException(string p_EquipmentName, string p_ParameterName, string p_ParameterValue)
        {
            EquipmentName = p_EquipmentName;
            ParameterName = p_ParameterName;
            ParameterValue = p_ParameterValue;
        }

        /// <summary>
        /// Arguments go in the order name, value, device. ("Pump1", "Name", "a/b") gives
        /// "Equipment\tName\tThis parameter's value [a/b] uses prohibited characters, so the device
        /// [Pump1] is rejected."
        /// </summary>
        public override string Message { get { return string.Format("Equipment\t{0}\tThis parameter's value [{1}] uses prohibited characters, so the device [{2}] is rejected.", ParameterName, ParameterValue, EquipmentName); } }
    }

    public class LinkOutOfBoundException : System.Exception
    {
        public string ParamValue;
        public string ParamName;

        public LinkOutOfBoundException(string p_ParamValue, string p_ParamName)
        {
            ParamValue = p_ParamValue;
            ParamName = p_ParamName;
        }

        /// <summary>
        /// Returns the template unformatted. It has a {2} slot for the device, although only
        /// ParamValue and ParamName are stored.
        /// </summary>
        public override string Message { get { return "Link\t{0}\tThis parameter's value [{1}] is out of bound, so the link from device [{2}] is rejected"; } }
        /// <summary>
        /// {3} takes the default value, so formatting needs four arguments: name, value, device and
        /// default.
        /// </summary>
        public string MessageWarning { get { return "Link\t{0}\tThis parameter's value [{1}] is out of bound, so the default value [{3}] is used for this parameter, for link from device [{2}]"; } }
    }

    public class ClientOutOfBoundException : System.Exception
    {
        public string ClientName;
        public string ParameterName;
        public string ParameterValue;

        public ClientOutOfBoundException(string p_ClientName, string p_ParameterName, string p_ParameterValue)
        {
            ClientName = p_ClientName;
            ParameterName = p_ParameterName;
            ParameterValue = p_ParameterValue;
        }

        /// <summary>
        /// Prints parameter name, then value, then client, whatever order the constructor received
        /// them in.
        /// </summary>
        public override string Message { get { return string.Format("ClientId\t{0}\tThis parameter's value [{1}] is out of bound, so the client [{2}] is rejected.", ParameterName, ParameterValue, ClientName); } }
    }

    public class OutOfBoundException : System.Exception
    {
        /// <summary>
        /// {0} is the parameter name, {1} its value and {2} the equipment name, matching the order
        /// Message passes them.
        /// </summary>
        public static readonly string ERRORMESSAGE = "Equipment\t{0}\tThis parameter's value [{1}] is out of bound, so the device [{2}] is rejected.";
        /// <summary>
        /// Here {2} is the default value rather than the equipment name, so formatting takes name,
        /// value and default.
        /// </summary>
        public static readonly string WARNINGMESSAGE = "Equipment\t{0}\tThis parameter's value [{1}] is out of bound, so the default value [{2}] is used for this parameter.";

        public string EquipmentName;
        public string ParameterName;
        public string ParameterValue;

        public OutOfBoundException(string p_EquipmentName, string p_ParameterName, string p_ParameterValue)
        {
            EquipmentName = p_EquipmentName;
            ParameterName = p_ParameterName;
            ParameterValue = p_ParameterValue;
        }

        public override string Message
        {
            get { return string.Format(ERRORMESSAGE, ParameterName, ParameterValue, EquipmentName); }
        }

        /// <summary>
        /// Returns WARNINGMESSAGE as is; the stored fields are not applied to it.
        /// </summary>
        public string WarningMessage
        {
            get { return WARNINGMESSAGE; }
        }
    }

    public class TooLinksException : System.Exception
    {
        private string EquipmentName;

        public TooLinksException(string p_EquipmentName)
        {
            EquipmentName = p_EquipmentName;
        }

        /// <summary>
        /// The limit of 2 exists only as fixed text, and MaxEquipmentLinkException produces the
        /// identical message.
        /// </summary>
        public override string Message { get { return string.Format("Equipment\tLink\tCan't add this link because the device [{0}] already has 2 links.", EquipmentName); } }
    }

    public class DuplicateEquipmentAdressException : System.Exception
    {
        private string EquipmentName;
        private string EquipmentAddress;

        public DuplicateEquipmentAdressException(string p_EquipmentName, string p_EquipmentAddress)
        {
            EquipmentName = p_EquipmentName;
            EquipmentAddress = p_EquipmentAddress;
        }

        /// <summary>
        /// Takes name then address, but prints the address first. ("Pump1", "12") gives "...value
        /// [12] is not unique, so the device [Pump1] is rejected."
        /// </summary>
        public override string Message { get { return string.Format("Equipment\tAddress\tThis parameter's value [{0}] is not unique, so the device [{1}] is rejected.", EquipmentAddress, EquipmentName); } }
    }

    public class DuplicateEquipmentNameException : System.Exception
    {
        private string EquipmentName;

        public DuplicateEquipmentNameException(string p_EquipmentName)
        {
            EquipmentName = p_EquipmentName;
        }

        public override string Message { get { return string.Format("Equipment\tName\tThis parameter's value [{0}] is not unique, so the device is rejected. ", EquipmentName); } }
    }

    public class InvalidEquipmentNameException : System.Exception
    {
        private string EquipmentName;

        public InvalidEquipmentNameException(string p_EquipmentName)
        {
            EquipmentName = p_EquipmentName;
        }

        public override string Message
        {
            // The rejected value is the device name itself, so unlike
            // ProhibitedCharactersException no separate device appears in the text.
            get { return string.Format("Equipment\tName\tThis parameter's value [{0}] uses prohibited characters, so the device is rejected.", EquipmentName); }
        }
    }

    public class DuplicateEquipmentSerialNumberException : System.Exception
    {
        private string EquipmentName;
        private string SerialNumber;

        public DuplicateEquipmentSerialNumberException(string p_EquipmentName, string p_SerialNumber)
        {
            EquipmentName = p_EquipmentName;
            SerialNumber = p_SerialNumber;
        }

        /// <summary>
        /// Prints the serial number before the equipment name, the reverse of the constructor's
        /// order.
        /// </summary>
        public override string Message { get { return string.Format("Equipment\tSerialNumber\tThis parameter's value [{0}] is not unique, so the device [{1}] is rejected.", SerialNumber, EquipmentName); } }
    }

    public class MaxEquipmentLinkException : System.Exception
    {
        private string EquipmentName;

        public MaxEquipmentLinkException(string p_EquipmentName)
        {
            EquipmentName = p_EquipmentName;
        }

        /// <summary>
        /// Same text as TooLinksException, so the two cannot be told apart by Message alone.
        /// </summary>
        public override string Message { get { return string.Format("Equipment\tLink\tCan't add this link because the device [{0}] already has 2 links.", EquipmentName); } }
    }
}
