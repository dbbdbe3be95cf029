/*
 * WPF command that always reports it can run and invokes the given action; a null action makes
 * Execute do nothing, and CanExecuteChanged is never raised.
 */
using System;
using System.Windows.Input;

namespace Common.MVVM.ViewModels
{
    public class ButtonClickCommand : ICommand
    {
        private Action _execute;

        public event EventHandler CanExecuteChanged;

        public ButtonClickCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute?.Invoke();
        }
    }
}
