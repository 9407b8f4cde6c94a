using System;
using System.Windows.Input;

namespace DockingLibrary.ViewModels
{
    /// <summary>
    /// A command of a pane's header or strip button; WPF asks CanExecute again on each requery.
    /// </summary>
    public class DockCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public DockCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        public void Execute(object parameter)
        {
            if (canExecute())
                execute();
        }
    }
}
