/*
 * ICommand implementation whose checks and actions come from settable delegates. With no
 * CanExecuteDelegate the command is always enabled, and with no ExecuteDelegate running it does
 * nothing.
 */
using System;
using System.Windows.Input;

namespace PlannerAddIn
{
    public class CommandHandler : ICommand
    {
        public Predicate<object> CanExecuteDelegate { get; set; }

        public Action<object> ExecuteDelegate { get; set; }

        public bool CanExecute(object parameter)
        {
            return this.CanExecuteDelegate == null || this.CanExecuteDelegate(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-queries
            // CanExecute when its own input triggers fire, not on a call from this class.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            if (this.ExecuteDelegate != null)
            {
                this.ExecuteDelegate(parameter);
            }
        }
    }
}
