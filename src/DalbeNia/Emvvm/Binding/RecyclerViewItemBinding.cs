using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.CollectionBinders;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Binding
{
    /// <summary>
    /// A RecyclerView row that shows one item of a collection. BindTo subscribes to the item and
    /// calls DoBind; item changes reach DoItem_PropertyChanged on the UI thread through the
    /// collection binder. A row unbound with willRebind keeps what DoBind attached, and the next
    /// DoBind is told so (wasAlreadyBound).
    /// </summary>
    internal abstract class RecyclerViewItemBinding<TViewModel, TViewModelBinder, TCollectionBinder, TItem, TSelf, TLayout>
        : RecyclerView.ViewHolder, IUIBindingV2<TItem>
        where TViewModel : ObservableViewModel
        where TViewModelBinder : class, IViewModelBinder<TViewModel>
        where TCollectionBinder : RecyclerViewCollectionBinder<TViewModel, TViewModelBinder, TItem, TSelf>
        where TItem : ObservableObject
        where TSelf : RecyclerViewItemBinding<TViewModel, TViewModelBinder, TCollectionBinder, TItem, TSelf, TLayout>
        where TLayout : View
    {
        private readonly TCollectionBinder collectionBinder;
        private bool keptForRebind;

        internal Activity Activity { get; }
        internal Context Context { get; }
        internal TViewModel ViewModel { get; }
        internal TLayout RootLayout { get; }
        public TItem BoundItem { get; private set; }
        public bool IsBound => BoundItem != null;
        public bool CanBeUsed => IsBound;
        public bool NeedsView => RootLayout == null;

        protected RecyclerViewItemBinding(Activity activity, Context context, TViewModel viewModel, TCollectionBinder collectionBinder, TLayout rootLayout) : base(rootLayout)
        {
            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            this.collectionBinder = collectionBinder;
            RootLayout = rootLayout;
        }

        protected RecyclerViewItemBinding(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Binds the row to the item; null leaves it unbound.
        /// </summary>
        internal void BindTo(TItem item)
        {
            Unbind(true);
            if (item == null)
                return;
            var wasAlreadyBound = keptForRebind;
            BoundItem = item;
            item.PropertyChanged += Item_PropertyChanged;
            DoBind(wasAlreadyBound);
        }

        internal void Unbind(bool willRebind)
        {
            if (!IsBound)
                return;
            BoundItem.PropertyChanged -= Item_PropertyChanged;
            DoUnbind(willRebind);
            BoundItem = null;
            keptForRebind = willRebind;
        }

        /// <summary>
        /// Passes each of the changes to DoItem_PropertyChanged at once.
        /// </summary>
        protected void ForcePropertyChanged(PropertyChangedEventArgs[] changes)
        {
            foreach (var change in changes)
                DoItem_PropertyChanged(BoundItem, change);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            collectionBinder.CheckIsBoundAndMarshall(() =>
            {
                if (BoundItem == sender)
                    DoItem_PropertyChanged(sender, e);
            });
        }

        private protected abstract void DoBind(bool wasAlreadyBound);
        private protected abstract void DoUnbind(bool willRebind);
        private protected abstract void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e);

        /// <summary>
        /// Runs after the row is unbound on dispose, to release its views.
        /// </summary>
        protected virtual void PostDispose()
        {
        }

        protected override void Dispose(bool disposing)
        {
            Unbind(false);
            PostDispose();
            base.Dispose(disposing);
        }
    }
}
