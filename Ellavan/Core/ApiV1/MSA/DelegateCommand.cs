/*
 * Adapts a pair of delegates to WPF's ICommand, so bound controls run CommandAction and take their
 * enabled state from CanExecuteFunc.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ServiceStack;

namespace Ellavan.Core.ApiV1.MSA
{
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// Forwarding to CommandManager.RequerySuggested lets WPF re-evaluate CanExecute after user
        /// input, so this class never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        public Action CommandAction
        {
            get;
            set;
        }

        public Func<bool> CanExecuteFunc
        {
            get;
            set;
        }

        public void Execute(object parameter)
        {
            CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            // With no CanExecuteFunc set, the command is always enabled.
            return CanExecuteFunc == null || CanExecuteFunc();
        }
    }
}
