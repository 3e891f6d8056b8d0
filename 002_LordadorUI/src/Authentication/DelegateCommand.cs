/*
 * Wraps an action and an optional predicate as an ICommand; the view model calls
 * RaiseCanExecuteChanged whenever state the predicate reads changes, so bound controls ask
 * CanExecute again.
 */
using System;
using System.Windows.Input;

namespace Lordador.UI.Authentication
{
    /// <summary>Minimal ICommand for the sign-in view model (kept internal so it never clashes with a toolkit's RelayCommand).</summary>
    internal sealed class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter)
        {
            // Checks the predicate again, so a call that arrives after the state changed (for
            // example while busy) does nothing.
            if (CanExecute(parameter)) _execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
