namespace Galdabex.Uranus.Framework.TlsCallback.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Galdabex.Uranus.Framework.TlsCallback.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string TlsCallback_Other {
            get {
                return ResourceManager.GetString("TlsCallback_Other", resourceCulture);
            }
        }
        
        internal static string TlsCallback_RemoteCertificateNameMismatch {
            get {
                return ResourceManager.GetString("TlsCallback_RemoteCertificateNameMismatch", resourceCulture);
            }
        }
        
        internal static string TlsCallback_NonCompliantAuthority {
            get {
                return ResourceManager.GetString("TlsCallback_NonCompliantAuthority", resourceCulture);
            }
        }
        
        internal static string TlsCallback_NonCompliantCertificate {
            get {
                return ResourceManager.GetString("TlsCallback_NonCompliantCertificate", resourceCulture);
            }
        }
        
        internal static string TlsCallback_Revoked {
            get {
                return ResourceManager.GetString("TlsCallback_Revoked", resourceCulture);
            }
        }
        
        internal static string TlsCallback_CertificateNotTimeValid {
            get {
                return ResourceManager.GetString("TlsCallback_CertificateNotTimeValid", resourceCulture);
            }
        }
        
        internal static string TlsCallback_CtlNotTimeValid {
            get {
                return ResourceManager.GetString("TlsCallback_CtlNotTimeValid", resourceCulture);
            }
        }
    }
}
