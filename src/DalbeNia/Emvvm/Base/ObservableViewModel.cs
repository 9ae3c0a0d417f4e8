using System;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Interfaces;
using Newtonsoft.Json;

namespace DalbeNia.Emvvm.Base
{
    /// <summary>
    /// Base of every view model on the navigation stack. Only members marked [JsonProperty] in a
    /// subclass are saved with the stack; Kind is the key of its ViewModelManager mapping, and an
    /// empty Kind marks a view model that is not saved.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ObservableViewModel : ObservableObject, IDisposable, IStatefulAsJson
    {
        private bool isBusy;
        private string title;
        private ScreenOrientation lastKnownOrientation;

        protected bool disposed;

        public string Kind { get; protected set; } = string.Empty;

        /// <summary>
        /// Set by Activate before its success callback runs and cleared by Deactivate, so only a
        /// view model that got through Activate is deactivated when it leaves the stack.
        /// </summary>
        internal bool IsActive { get; private set; }

        public bool IsLazyInitialization { get; set; }

        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public ScreenOrientation LastKnownOrientation
        {
            get => lastKnownOrientation;
            set => SetProperty(ref lastKnownOrientation, value);
        }

        /// <summary>
        /// The JSON last saved or loaded for this view model, kept by SettingsManager so an
        /// unchanged state is not written again.
        /// </summary>
        string IStatefulAsJson.StateJson { get; set; }

        /// <summary>
        /// Marks the view model active and runs onSuccess, which usually starts the screen. A
        /// false result or an exception from onSuccess runs onFailure and returns false.
        /// </summary>
        public virtual bool Activate<T>(Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
        {
            IsActive = true;
            try
            {
                if (onSuccess((T)this))
                    return true;
            }
            catch (Exception)
            {
            }

            onFailure?.Invoke();
            return false;
        }

        public virtual void Deactivate()
        {
            IsActive = false;
        }

        public virtual void OnNavigatedTo()
        {
        }

        public virtual void OnNavigatedFrom()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private protected virtual void Dispose(bool disposing)
        {
            disposed = true;
        }
    }
}
