using System;
using System.Windows;
using System.Windows.Input;
using Galdabex.Uranus.Application.DeviceCertificate.Shell.Properties;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell.ViewModels
{
    /// <summary>
    /// Message box of the tool: text, title, and the buttons the MessageBoxButton asks for.
    /// Ok/Yes close with true, No/Cancel with false.
    /// </summary>
    public class DialogViewModel
    {
        public DialogViewModel(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            Message = message;
            Title = title;
            Image = image;
            // The buttons to show follow from MessageBoxButton. With YesNoCancel, the Yes/No pair
            // and Cancel are all visible.
            IsOkVisible = buttons == MessageBoxButton.OK || buttons == MessageBoxButton.OKCancel;
            IsYesNoVisible = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
            IsCancelVisible = buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel;
            OkCommand = new DelegateCommand { CommandAction = () => Close(true) };
            // No and Cancel share this command, so the callback cannot tell them apart.
            CancelCommand = new DelegateCommand { CommandAction = () => Close(false) };
        }

        public Action<bool> CloseDialogCallback { get; set; }

        public string Message { get; }

        public string Title { get; }

        public MessageBoxImage Image { get; }

        public bool IsOkVisible { get; }

        public bool IsYesNoVisible { get; }

        public bool IsCancelVisible { get; }

        public string OkText => Resources.Button_Ok;

        public string YesText => Resources.Button_Yes;

        public string NoText => Resources.Button_No;

        public string CancelText => Resources.Button_Cancel;

        public ICommand OkCommand { get; }

        public ICommand CancelCommand { get; }

        private void Close(bool result)
        {
            // If no callback is set, closing does nothing.
            CloseDialogCallback?.Invoke(result);
        }
    }
}
