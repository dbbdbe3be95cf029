/*
 * Always-enabled WPF command that calls the given action on Execute; its CanExecuteChanged event
 * is never raised.
 */
using System;
using System.Windows.Input;

namespace Common.MVVM.ViewModels
{
    public class MenuCommand : ICommand
    {
        Action execute;
        public event EventHandler CanExecuteChanged;

        public MenuCommand(Action _execute)
        {
            execute = _execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
