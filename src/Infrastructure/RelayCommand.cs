/*
 * Adapts delegates to ICommand for view-model bindings, in an untyped form and in a form that
 * casts the parameter to T. Neither class hooks into CommandManager. CanExecuteChanged therefore
 * fires only when the owner calls RaiseCanExecuteChanged after any state that the predicate reads
 * has changed.
 */
using System;
using System.Windows.Input;

namespace DrameRo.FileShredder.UI.Infrastructure
{
    // 无参命令（保持兼容：执行委托接收一个参数）
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// When no predicate was given, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Bound controls re-query CanExecute only when this runs, so the owning view model must
        /// call it itself.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // 带类型约束的命令
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// The parameter is cast straight to T, so a parameter of another type throws
        /// InvalidCastException. A null parameter throws when T is a value type.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke((T)parameter) ?? true;
        public void Execute(object parameter) => _execute((T)parameter);

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
