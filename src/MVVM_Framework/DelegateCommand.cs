using System;
using System.Windows.Input;

namespace MVVM_Framework
{
    /// <summary>
    /// A command that runs a method of the view model. WPF asks CanExecute again whenever the
    /// CommandManager suggests a requery.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action execute)
            : this(_ => execute(), (Func<object, bool>)null)
        {
        }

        public DelegateCommand(Action<object> execute)
            : this(execute, (Func<object, bool>)null)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
            : this(_ => execute(), canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
        }

        public DelegateCommand(Action execute, Func<object, bool> canExecute)
            : this(_ => execute(), canExecute)
        {
        }

        public DelegateCommand(Action<object> execute, Func<bool> canExecute)
            : this(execute, canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
        }

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// The command's name is handed to canExecute, so one check serves several commands.
        /// </summary>
        public DelegateCommand(Action execute, Func<string, bool> canExecute, string commandName)
            : this(_ => execute(), canExecute == null ? null : new Func<object, bool>(_ => canExecute(commandName)))
        {
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }

    /// <summary>
    /// A command whose parameter is handed to the view model's method as T.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        readonly Action<T> _execute;
        readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        static T Cast(object parameter) => parameter is T value ? value : default;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Cast(parameter));

        public void Execute(object parameter) => _execute(Cast(parameter));
    }
}
