using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using BooruNav.Services;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Binding
{
    /// <summary>
    /// Binds one view model to a screen. Subclasses set up views and subscriptions in DoBind and
    /// undo them in DoUnbind, which runs while the fields still hold the bound objects; view-model
    /// changes reach DoViewModel_PropertyChanged on the UI thread through
    /// ViewModel_PropertyChanged. Disposing unbinds.
    /// </summary>
    public abstract class SimpleViewModelBinder<T> : IViewModelBinder<T>, IDisposable where T : ObservableViewModel
    {
        protected Activity activity;
        protected Context context;
        protected T viewModel;

        public bool IsBound { get; private set; }

        public void BindTo(Activity activity, Context context, T viewModel)
        {
            Unbind();
            this.activity = activity;
            this.context = context;
            this.viewModel = viewModel;
            IsBound = true;
            DoBind();
        }

        public void Unbind()
        {
            if (!IsBound)
                return;
            DoUnbind();
            IsBound = false;
            activity = null;
            context = null;
            viewModel = null;
        }

        /// <summary>
        /// Refreshes the bound screen from the view model.
        /// </summary>
        public void EnforceUpdate()
        {
            if (IsBound)
                DoEnforceUpdate();
        }

        public void Dispose() => Unbind();

        private protected virtual void DoBind()
        {
        }

        private protected virtual void DoUnbind()
        {
        }

        private protected virtual void DoEnforceUpdate()
        {
        }

        private protected virtual void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handler for the view model's PropertyChanged; the change is applied on the UI thread,
        /// and dropped if by then the binder is unbound or bound to another view model.
        /// </summary>
        private protected void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var boundViewModel = viewModel;
            if (!IsBound)
                return;
            Marshaller.MarshalTask(() =>
            {
                if (IsBound && viewModel == boundViewModel)
                    DoViewModel_PropertyChanged(sender, e);
            }, activity);
        }

        /// <summary>
        /// Passes each named property of the view model to the handler as a change.
        /// </summary>
        private protected void InvokeUpdate(Action<object, PropertyChangedEventArgs> handler, IEnumerable<string> propertyNames)
        {
            foreach (var propertyName in propertyNames)
                handler(viewModel, new PropertyChangedEventArgs(propertyName));
        }
    }
}
