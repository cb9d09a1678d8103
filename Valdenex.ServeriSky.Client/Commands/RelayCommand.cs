/*
 * Wraps a delegate as an ICommand: Execute forwards the parameter to the stored action, and
 * CanExecute asks an optional predicate, returning true when none was given.
 */
using System;
using System.Windows.Input;

namespace Valdenex.ServeriSky.Client.Commands {
    public class RelayCommand : ICommand {
        private readonly Action<object> m_Execute;
        private readonly Predicate<object> m_CanExecute;

        public RelayCommand(Action<object> execute) : this(execute, null) { }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute) {
            // A null action throws here, so Execute needs no null check.
            m_Execute = execute ?? throw new ArgumentNullException("execute");
            m_CanExecute = canExecute;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter) {
            return m_CanExecute == null ? true : m_CanExecute(parameter);
        }

        /// <summary>
        /// Handlers join CommandManager.RequerySuggested, so WPF itself triggers CanExecute
        /// re-queries.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter) {
            m_Execute(parameter);
        }
    } // class RelayCommand
}
