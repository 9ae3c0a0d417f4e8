using System;
using System.Windows.Input;

namespace DalbeNia.Emvvm.Base
{
    /// <summary>
    /// Command with an untyped parameter; any value, including null, casts to object.
    /// </summary>
    public class Command<T> : Command<T, object> where T : ObservableViewModel
    {
        public Command(T forViewModel) : base(forViewModel)
        {
        }
    }

    /// <summary>
    /// An ICommand tied to one view model. It is blocked while that view model is busy or while
    /// this command's own async work is still running.
    /// </summary>
    public class Command< /* ViewModel type */ T, /* Parameter type */ U> : ICommand, IDisposable where T : ObservableViewModel
    {
        private bool isAsyncLock;
        private bool isViewModelLock;
        protected T viewModel;
        protected U parameter;

        public event EventHandler CanExecuteChanged;

        public Command(T forViewModel)
        {
            viewModel = forViewModel;
        }

        // Helper method for forcing execution state check by the ICommand implementation
        // Typically the UI buttons are disabled / enabled based on this check, whenever a command is executed
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        // Interface Command implementation
        public bool CanExecute(object parameter)
        {
            try
            {
                // A parameter that does not cast to U, or null when U is a value type, throws here
                // and makes the command report false.
                this.parameter = (U)parameter;
                return CanExecute();
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        protected virtual bool CanExecute()
        {
            return !viewModel.IsBusy && !isAsyncLock;
        }

        public void Execute(object parameter)
        {
            // Busy is set before the work runs, so every command on this view model reports false
            // while it runs.
            viewModel.IsBusy = true;
            try
            {
                this.parameter = (U)parameter;
                Execute();
            }
            catch (Exception ex) //not used
            {
            }

            // We can unlock whole view model only if it was async processing and only when the async part is done
            // But if any non-async processing happened then we need to unlock
            if (!isAsyncLock || !isViewModelLock)
                viewModel.IsBusy = false;
        }

        protected virtual void Execute()
        {
        }

        #region IDisposable support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private protected bool disposed;

        private protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            viewModel = default(T);
            parameter = default(U);

            disposed = true;
        }

        #endregion

        /// <summary>
        /// Call this from inside Execute(). With lockWholeViewModel, IsBusy stays true after
        /// Execute returns. Without it, only this command stays blocked. Neither method raises
        /// CanExecuteChanged.
        /// </summary>
        protected void NotifyAsyncExecutionStarted(bool lockWholeViewModel = false)
        {
            isAsyncLock = true;

            if (lockWholeViewModel)
                viewModel.IsBusy = isViewModelLock = true;
        }

        /// <summary>
        /// IsBusy is cleared only if this command set the whole view model lock.
        /// </summary>
        protected void NotifyAsyncExecutionCompleted()
        {
            isAsyncLock = false;

            if (isViewModelLock)
                viewModel.IsBusy = isViewModelLock = false;
        }
    }
}
