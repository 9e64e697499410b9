/*
 * Wraps delegates as ICommand objects so buttons and menus can run an action, with an optional
 * check that decides whether the command is enabled. The plain form ignores the command parameter;
 * the generic form casts the parameter to T and passes it to both delegates.
 */
namespace Mindscape.SilverlightElements
{
    using System;
    using System.Windows.Input;

    internal class DelegateCommand : ICommand {
        #region Fields
        readonly Action _execute;
        /// <summary>
        /// When null, the command counts as always executable.
        /// </summary>
        readonly Func<bool> _canExecute;
        #endregion

        #region Constructors
        public DelegateCommand(Action execute) : this (execute, null) {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute) {
            // Only the action is required; the enabled check may be left out.
            if (execute == null) throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }
        #endregion

        #region ICommand Members
        public void RaiseCanExecuteChanged() {
            // The handler list is copied to a local first, so a subscriber removed between the
            // null check and the call cannot cause a null invocation.
            EventHandler c = CanExecuteChanged;

            if (c != null) {
                c(this, EventArgs.Empty);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter) {
            // The parameter is ignored here.
            return (_canExecute == null || _canExecute());
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter) {
            _execute();
        }
        #endregion
    }

    internal class DelegateCommand<T> : ICommand {
        #region Fields
        readonly Action<T> _execute;
        readonly Predicate<T> _canExecute;
        #endregion

        #region Constructors
        public DelegateCommand(Action<T> execute) : this(execute, null) {
        }

        public DelegateCommand(Action<T> execute, Predicate<T> canExecute) {
            if (execute == null) throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }
        #endregion

        #region ICommand Members
        public void RaiseCanExecuteChanged() {
            EventHandler c = CanExecuteChanged;

            if (c != null) {
                c(this, EventArgs.Empty);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter) {
            // The parameter is cast to T, so a parameter of another type throws
            // InvalidCastException, and a null parameter throws when T is a value type.
            return (_canExecute == null || _canExecute((T)parameter));
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter) {
            // The same cast as in CanExecute applies, so the command parameter must already be a
            // T.
            _execute((T)parameter);
        }
        #endregion
    }
}
