/*
 * Creates the main window with the thread cultures taken from UranusEnvironment, then builds a
 * MainWindowModel and uses it as the DataContext. The model gets four dialog callbacks, so it can
 * show messages, ask yes/no questions and pick files without holding any reference to window
 * types. The model also handles the window's Closing event. Both file dialogs return the chosen
 * path, or null on cancel, and pass the chosen folder to UranusEnvironment.
 */
using System.IO;
using System.Threading;
using System.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using Galdabex.Uranus.Application.DeviceCertificate.Shell.Properties;
using Galdabex.Uranus.Application.DeviceCertificate.Shell.ViewModels;
using Galdabex.Uranus.Application.DeviceCertificate.Shell.Views;
using Galdabex.Uranus.Framework.Environment;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell
{
	public partial class MainWindow : ModernWindow
	{
		public MainWindow()
		{
			// Cultures are set before InitializeComponent, so the localized resources and
			// formatting loaded with the XAML use the configured region and UI language.
			Thread.CurrentThread.CurrentCulture = UranusEnvironment.GetCultureRegion();
			Thread.CurrentThread.CurrentUICulture = UranusEnvironment.GetCultureUi();
			InitializeComponent();
			MainWindowModel mainWindowModel = new MainWindowModel(ShowOkDialog, ShowOpenFileDialog, ShowSaveFileDialog, ShowYesNoDialog);
			Closing += mainWindowModel.OnWindowClosing;
			base.DataContext = mainWindowModel;
		}

		private void ShowOkDialog(string title, string message)
		{
			DialogView dialogView = new DialogView(new DialogViewModel(message, title, MessageBoxButton.OK, MessageBoxImage.Hand));
			dialogView.ShowDialog();
		}

		private string ShowOpenFileDialog(string filter, string initialDirectory, string defaultFileName = "", string defaultExt = "")
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Filter = filter,
				DefaultExt = defaultExt,
				InitialDirectory = initialDirectory,
				FileName = defaultFileName,
				Title = Properties.Resources.CertificateToolWindow_ShowOpenFileDialog_Title
			};
			bool? flag = openFileDialog.ShowDialog(this);
			bool flag2 = true;
			// Only an explicit true counts as a selection; false (cancel) or null returns null to
			// the model.
			if (!((flag.GetValueOrDefault() == flag2) & flag.HasValue))
			{
				return null;
			}
			string fileName = openFileDialog.FileName;
			// The parent folder of the chosen file is handed to UranusEnvironment, for example
			// folder certs for certs\device.pem.
			UranusEnvironment.SetFileDialogFolder(global::System.IO.Path.GetDirectoryName(fileName));
			return fileName;
		}

		private string ShowSaveFileDialog(string filter, string initialDirectory, string defaultFileName = "", string defaultExt = "")
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Filter = filter,
				DefaultExt = defaultExt,
				InitialDirectory = initialDirectory,
				FileName = defaultFileName,
				Title = Properties.Resources.CertificateToolWindow_ShowSaveFileDialog_Title
			};
			bool? flag = saveFileDialog.ShowDialog(this);
			bool flag2 = true;
			if (!((flag.GetValueOrDefault() == flag2) & flag.HasValue))
			{
				return null;
			}
			string fileName = saveFileDialog.FileName;
			UranusEnvironment.SetFileDialogFolder(global::System.IO.Path.GetDirectoryName(fileName));
			return fileName;
		}

		private bool ShowYesNoDialog(string title, string message)
		{
			DialogView dialogView = new DialogView(new DialogViewModel(message, title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation));
			// A null DialogResult, as when the window is closed without a button, reads as false,
			// the same as No.
			return dialogView.ShowDialog().GetValueOrDefault();
		}
	}
}
