/*
 * Adapts a parameterless action and an optional predicate to WPF's ICommand, ignoring the command
 * parameter and relying on CommandManager requery events to re-check enablement.
 */
using System;
using System.Windows.Input;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell
{
	internal class DelegateCommand : ICommand
	{
		public Action CommandAction { get; set; }

		public Func<bool> CanExecuteFunc { get; set; }

		public void Execute(object parameter)
		{
			CommandAction();
		}

		public bool CanExecute(object parameter)
		{
			// A null predicate leaves the command always enabled.
			return CanExecuteFunc == null || CanExecuteFunc();
		}

		public event EventHandler CanExecuteChanged
		{
			add
			{
				CommandManager.RequerySuggested += value;
			}
			remove
			{
				CommandManager.RequerySuggested -= value;
			}
		}
	}
}
