/*
 * Wraps an action and an optional predicate that take a T. Both Execute and CanExecute pass the
 * raw command parameter through Convert first, so a value that cannot be converted throws from
 * either of them.
 */
using System;
using System.Globalization;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Command with a parameter of type T. A string parameter, as XAML passes CommandParameter, is
    /// converted to T: parsed for an enum, changed to the type otherwise.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Predicate<T> _canExecute;
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command can always run.
            return _canExecute == null || _canExecute(Convert(parameter));
        }

        public void Execute(object parameter)
        {
            _execute(Convert(parameter));
        }

        private static T Convert(object parameter)
        {
            if (parameter == null)
            {
                // A null parameter gives default(T); for example, 0 for int or null for a
                // Nullable.
                return default(T);
            }
            if (parameter is T)
            {
                return (T)parameter;
            }

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                // Parsing ignores case, so "mobile" matches Mobile; a name that is not defined
                // throws ArgumentException.
                return (T)Enum.Parse(type, parameter.ToString(), true);
            }
            // Invariant culture makes "1.5" parse the same under any UI language. A Nullable T
            // converts to its underlying type, and the boxed result still casts to T.
            return (T)System.Convert.ChangeType(parameter, type, CultureInfo.InvariantCulture);
        }
    }
}
