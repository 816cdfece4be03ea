/*
 * Adapts one Action<object> to ICommand: Execute passes the command parameter straight to the
 * delegate, and CanExecute ignores its argument and returns true.
 */
using System;
using System.Windows.Input;

namespace TORRANIA
{
    /// <summary>
    /// 命令，执行时把命令参数交给委托
    /// </summary>
    internal class DelegateCommand : ICommand
    {
        private readonly Action<object> executeAction;

        public DelegateCommand(Action<object> executeAction)
        {
            this.executeAction = executeAction;
        }

        /// <summary>
        /// 命令总是可执行，不会触发
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A null delegate is accepted by the constructor and only fails here, when the command
            // runs.
            executeAction(parameter);
        }
    }
}
