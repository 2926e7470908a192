using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell.Properties
{
	[DebuggerNonUserCode]
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	public class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager("Galdabex.Uranus.Application.DeviceCertificate.Shell.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		public static string Button_Cancel => ResourceManager.GetString("Button_Cancel", resourceCulture);

		public static string Button_No => ResourceManager.GetString("Button_No", resourceCulture);

		public static string Button_Ok => ResourceManager.GetString("Button_Ok", resourceCulture);

		public static string Button_Yes => ResourceManager.GetString("Button_Yes", resourceCulture);

		public static string CertificateToolWindow_Button_Content_Export => ResourceManager.GetString("CertificateToolWindow_Button_Content_Export", resourceCulture);

		public static string CertificateToolWindow_Button_Content_Import => ResourceManager.GetString("CertificateToolWindow_Button_Content_Import", resourceCulture);

		public static string CertificateToolWindow_Label_City => ResourceManager.GetString("CertificateToolWindow_Label_City", resourceCulture);

		public static string CertificateToolWindow_Label_Content_Ca => ResourceManager.GetString("CertificateToolWindow_Label_Content_Ca", resourceCulture);

		public static string CertificateToolWindow_Label_Content_CertificateProduct => ResourceManager.GetString("CertificateToolWindow_Label_Content_CertificateProduct", resourceCulture);

		public static string CertificateToolWindow_Label_Content_Crl => ResourceManager.GetString("CertificateToolWindow_Label_Content_Crl", resourceCulture);

		public static string CertificateToolWindow_Label_Content_Intermediate1 => ResourceManager.GetString("CertificateToolWindow_Label_Content_Intermediate1", resourceCulture);

		public static string CertificateToolWindow_Label_Content_Intermediate2 => ResourceManager.GetString("CertificateToolWindow_Label_Content_Intermediate2", resourceCulture);

		public static string CertificateToolWindow_Label_Content_PreCertificat => ResourceManager.GetString("CertificateToolWindow_Label_Content_PreCertificat", resourceCulture);

		public static string CertificateToolWindow_Label_Organization => ResourceManager.GetString("CertificateToolWindow_Label_Organization", resourceCulture);

		public static string CertificateToolWindow_Label_OrganizationUnit => ResourceManager.GetString("CertificateToolWindow_Label_OrganizationUnit", resourceCulture);

		public static string CertificateToolWindow_Label_Region => ResourceManager.GetString("CertificateToolWindow_Label_Region", resourceCulture);

		public static string CertificateToolWindow_ShowOpenFileDialog_Title => ResourceManager.GetString("CertificateToolWindow_ShowOpenFileDialog_Title", resourceCulture);

		public static string CertificateToolWindow_ShowRevocationDialog_Message => ResourceManager.GetString("CertificateToolWindow_ShowRevocationDialog_Message", resourceCulture);

		public static string CertificateToolWindow_ShowRevocationDialog_Title => ResourceManager.GetString("CertificateToolWindow_ShowRevocationDialog_Title", resourceCulture);

		public static string CertificateToolWindow_ShowSaveFileDialog_Title => ResourceManager.GetString("CertificateToolWindow_ShowSaveFileDialog_Title", resourceCulture);

		public static string CertificateToolWindow_Title => ResourceManager.GetString("CertificateToolWindow_Title", resourceCulture);

		internal Resources()
		{
		}
	}
}
