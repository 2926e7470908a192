/*
 * Shows a DialogViewModel as a window; the model closes it through CloseDialogCallback.
 */
using System.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using Galdabex.Uranus.Application.DeviceCertificate.Shell.ViewModels;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell.Views
{
	public partial class DialogView : ModernWindow
	{
		public DialogView(DialogViewModel dialogViewModel)
		{
			InitializeComponent();
			dialogViewModel.CloseDialogCallback += CloseDialog;
			base.DataContext = dialogViewModel;
		}

		private void CloseDialog(bool result)
		{
			// Setting DialogResult ends ShowDialog, which hands this value back to the caller.
			base.DialogResult = result;
			Close();
		}
	}
}
