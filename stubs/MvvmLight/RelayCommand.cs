// Stands in for GalaSoft.MvvmLight.Command.RelayCommand and RelayCommand<T> (MvvmLight 5.x, WPF flavour):
// CanExecuteChanged follows WPF's CommandManager and RaiseCanExecuteChanged.
using System;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.Command
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private EventHandler _requeryHandlers;

        public RelayCommand(Action execute, bool keepTargetAlive = false)
            : this(execute, null, keepTargetAlive)
        {
        }

        /// <summary>
        /// keepTargetAlive is ignored here: both delegates are held by strong references. MvvmLight
        /// wraps them in weak actions unless keepTargetAlive is true, so a command there does not
        /// on its own keep a closure's target alive.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute, bool keepTargetAlive = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (_canExecute != null)
                {
                    _requeryHandlers += value;
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                if (_canExecute != null)
                {
                    _requeryHandlers -= value;
                    CommandManager.RequerySuggested -= value;
                }
            }
        }

        public void RaiseCanExecuteChanged()
        {
            _requeryHandlers?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public virtual void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute();
            }
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;
        private EventHandler _requeryHandlers;

        public RelayCommand(Action<T> execute, bool keepTargetAlive = false)
            : this(execute, null, keepTargetAlive)
        {
        }

        /// <summary>
        /// As in the non-generic class, keepTargetAlive is ignored and the delegates are held
        /// strongly, unlike the weak actions MvvmLight uses.
        /// </summary>
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute, bool keepTargetAlive = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (_canExecute != null)
                {
                    _requeryHandlers += value;
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                if (_canExecute != null)
                {
                    _requeryHandlers -= value;
                    CommandManager.RequerySuggested -= value;
                }
            }
        }

        public void RaiseCanExecuteChanged()
        {
            _requeryHandlers?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }
            return _canExecute(Convert(parameter));
        }

        public virtual void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute(Convert(parameter));
            }
        }

        private static T Convert(object parameter)
        {
            if (parameter == null)
            {
                return default(T);
            }
            if (parameter is T value)
            {
                return value;
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, parameter.ToString());
            }
            return (T)System.Convert.ChangeType(parameter, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace GalaSoft.MvvmLight.CommandWpf
{
    public class RelayCommand : Command.RelayCommand
    {
        public RelayCommand(Action execute, bool keepTargetAlive = false)
            : base(execute, keepTargetAlive)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute, bool keepTargetAlive = false)
            : base(execute, canExecute, keepTargetAlive)
        {
        }
    }

    public class RelayCommand<T> : Command.RelayCommand<T>
    {
        public RelayCommand(Action<T> execute, bool keepTargetAlive = false)
            : base(execute, keepTargetAlive)
        {
        }

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute, bool keepTargetAlive = false)
            : base(execute, canExecute, keepTargetAlive)
        {
        }
    }
}
