/*
 * Holds import dates and product-certificate subject details and round-trips them to an XML file
 * through XmlSerializer. Each public property maps to an attribute on the root element in the
 * declared namespace. Each DateTime has a companion ...Specified bool, which XmlSerializer reads
 * to decide whether to write that attribute and sets when it reads one back. Serialize overwrites
 * the file at appPath. Deserialize reads it back, or returns a default instance with MinValue
 * dates, false flags and empty strings when the file is missing or cannot be read.
 */
namespace Galdabex.Uranus.Application.DeviceCertificate.Infrastructure
{
    using System;
    using System.Xml.Serialization;
    using System.IO;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.galdabex.com/SettingsConfiguration/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.galdabex.com/SettingsConfiguration/", IsNullable = false)]
    public class SettingsConfiguration
    {

        /// <summary>
        /// Until a value is set or read from XML this holds default(DateTime), which equals
        /// DateTime.MinValue.
        /// </summary>
        private System.DateTime importProductCertificateDateField;

        /// <summary>
        /// While this is false the serializer omits the ImportProductCertificateDate attribute even
        /// if a date has been assigned, so a caller must set both to persist the date.
        /// </summary>
        private bool importProductCertificateDateSpecifiedField;

        private System.DateTime importIntermediate2CertificateDateField;

        private bool importIntermediate2CertificateDateFieldSpecified;

        private System.DateTime importIntermediate1CertificateDateField;

        private bool importIntermediate1CertificateDateFieldSpecified;

        private System.DateTime importCaCertificateDateField;

        private bool importCaCertificateDateFieldSpecified;

        private System.DateTime importCrlDateField;

        private bool importCrlDateFieldSpecified;

        private string productCertificateStateField;

        private string productCertificateCityField;

        private string productCertificateOrganizationField;

        private string productCertificateOrganizationalUnitField;

        private string productSerialNumberField;

        /// <summary>
        /// Written as an xs:dateTime attribute string, and only when
        /// ImportProductCertificateDateSpecified is true.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ImportProductCertificateDate
        {
            get
            {
                return this.importProductCertificateDateField;
            }
            set
            {
                this.importProductCertificateDateField = value;
            }
        }

        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML. The serializer still links it to
        /// ImportProductCertificateDate by the name suffix "Specified" and sets it to true when the
        /// attribute is present on read.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ImportProductCertificateDateSpecified
        {
            get
            {
                return this.importProductCertificateDateSpecifiedField;
            }
            set
            {
                this.importProductCertificateDateSpecifiedField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ImportIntermediate2CertificateDate
        {
            get
            {
                return this.importIntermediate2CertificateDateField;
            }
            set
            {
                this.importIntermediate2CertificateDateField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ImportIntermediate2CertificateDateSpecified
        {
            get
            {
                return this.importIntermediate2CertificateDateFieldSpecified;
            }
            set
            {
                this.importIntermediate2CertificateDateFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ImportIntermediate1CertificateDate
        {
            get
            {
                return this.importIntermediate1CertificateDateField;
            }
            set
            {
                this.importIntermediate1CertificateDateField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ImportIntermediate1CertificateDateSpecified
        {
            get
            {
                return this.importIntermediate1CertificateDateFieldSpecified;
            }
            set
            {
                this.importIntermediate1CertificateDateFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ImportCaCertificateDate
        {
            get
            {
                return this.importCaCertificateDateField;
            }
            set
            {
                this.importCaCertificateDateField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ImportCaCertificateDateSpecified
        {
            get
            {
                return this.importCaCertificateDateFieldSpecified;
            }
            set
            {
                this.importCaCertificateDateFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ImportCrlDate
        {
            get
            {
                return this.importCrlDateField;
            }
            set
            {
                this.importCrlDateField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ImportCrlDateSpecified
        {
            get
            {
                return this.importCrlDateFieldSpecified;
            }
            set
            {
                this.importCrlDateFieldSpecified = value;
            }
        }

        /// <summary>
        /// String attributes are omitted when null. A file without this attribute therefore
        /// deserializes to null here, not to the empty string the fallback instances in Deserialize
        /// supply.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductCertificateState
        {
            get
            {
                return this.productCertificateStateField;
            }
            set
            {
                this.productCertificateStateField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductCertificateCity
        {
            get
            {
                return this.productCertificateCityField;
            }
            set
            {
                this.productCertificateCityField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductCertificateOrganization
        {
            get
            {
                return this.productCertificateOrganizationField;
            }
            set
            {
                this.productCertificateOrganizationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductCertificateOrganizationalUnit
        {
            get
            {
                return this.productCertificateOrganizationalUnitField;
            }
            set
            {
                this.productCertificateOrganizationalUnitField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductSerialNumber
        {
            get
            {
                return this.productSerialNumberField;
            }
            set
            {
                this.productSerialNumberField = value;
            }
        }

        /// <summary>
        /// The StreamWriter creates or overwrites the file at appPath. Failures such as a missing
        /// directory or denied access propagate to the caller, unlike in Deserialize.
        /// </summary>
        public static void Serialize(SettingsConfiguration configuration, string appPath)
        {
            // A new serializer for the root type is built on each call. Its namespace and
            // attribute layout come from the attributes on this class.
            XmlSerializer serializer = new XmlSerializer(typeof(SettingsConfiguration));
            using (StreamWriter sw = new StreamWriter(appPath))
            {
                serializer.Serialize(sw, configuration);
                sw.Close();
            }
        }

        /// <summary>
        /// Never throws for a missing or unreadable file. Both cases yield the same default
        /// instance, so a caller cannot tell a damaged file from an absent one.
        /// </summary>
        public static SettingsConfiguration Deserialize(string appPath)
        {
            // The existence check runs first, so a first run with no settings file gets defaults
            // without going through the exception path.
            if (!File.Exists(appPath))
            {
                // In these defaults every date is MinValue with its Specified flag false.
                // Serializing this instance therefore writes only the five string attributes, each
                // as an empty value.
                return new SettingsConfiguration
                {
                    ImportIntermediate2CertificateDate = DateTime.MinValue,
                    ImportIntermediate2CertificateDateSpecified = false,
                    ImportIntermediate1CertificateDate = DateTime.MinValue,
                    ImportIntermediate1CertificateDateSpecified = false,
                    ImportCaCertificateDate = DateTime.MinValue,
                    ImportCaCertificateDateSpecified = false,
                    ImportCrlDate = DateTime.MinValue,
                    ImportCrlDateSpecified = false,
                    ImportProductCertificateDate = DateTime.MinValue,
                    ImportProductCertificateDateSpecified = false,
                    ProductCertificateState = string.Empty,
                    ProductCertificateCity = string.Empty,
                    ProductCertificateOrganization = string.Empty,
                    ProductCertificateOrganizationalUnit = string.Empty,
                    ProductSerialNumber = string.Empty,
                };
            }

            XmlSerializer serializer = new XmlSerializer(typeof(SettingsConfiguration));
            object obj;
            try
            {
                // The using block disposes the reader even if Deserialize throws, so the file handle
                // is not left open.
                using (StreamReader sr = new StreamReader(appPath))
                {
                    // XmlSerializer wraps malformed XML or an unexpected root element in an
                    // InvalidOperationException, which the catch below turns into defaults.
                    obj = serializer.Deserialize(sr);
                }
            }
            catch
            {
                // Any exception reaches this branch, whether it comes from opening the file or
                // from parsing it. The fallback matches the missing-file defaults above field for
                // field.
                return new SettingsConfiguration
                {
                    ImportIntermediate2CertificateDate = DateTime.MinValue,
                    ImportIntermediate2CertificateDateSpecified = false,
                    ImportIntermediate1CertificateDate = DateTime.MinValue,
                    ImportIntermediate1CertificateDateSpecified = false,
                    ImportCaCertificateDate = DateTime.MinValue,
                    ImportCaCertificateDateSpecified = false,
                    ImportCrlDate = DateTime.MinValue,
                    ImportCrlDateSpecified = false,
                    ImportProductCertificateDate = DateTime.MinValue,
                    ImportProductCertificateDateSpecified = false,
                    ProductCertificateState = string.Empty,
                    ProductCertificateCity = string.Empty,
                    ProductCertificateOrganization = string.Empty,
                    ProductCertificateOrganizationalUnit = string.Empty,
                    ProductSerialNumber = string.Empty,
                };
            }

            // The serializer was built for SettingsConfiguration, so a successful read returns
            // that type and the cast holds.
            return (SettingsConfiguration)obj;
        }
    }
}
