using System.ComponentModel;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using BooruNav.Services;

namespace DalbeNia.Emvvm.Binding
{
    /// <summary>
    /// Binds one object that a view model exposes (not a collection item) to part of its screen.
    /// BindTo subscribes to the item and calls DoBind; item changes reach DoItem_PropertyChanged
    /// on the UI thread.
    /// </summary>
    internal abstract class NestedItemBinding<TViewModel, TViewModelBinder, TSelf, TItem>
        where TViewModel : ObservableViewModel
        where TItem : ObservableObject
    {
        internal Activity Activity { get; }
        internal Context Context { get; }
        internal TViewModelBinder ViewModelBinder { get; }
        internal TItem BoundItem { get; private set; }
        internal bool IsBound => BoundItem != null;

        protected NestedItemBinding(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder)
        {
            Activity = activity;
            Context = context;
            ViewModelBinder = viewModelBinder;
        }

        internal void BindTo(TItem item)
        {
            Unbind();
            if (item == null)
                return;
            BoundItem = item;
            item.PropertyChanged += Item_PropertyChanged;
            DoBind();
        }

        internal void Unbind()
        {
            if (!IsBound)
                return;
            BoundItem.PropertyChanged -= Item_PropertyChanged;
            DoUnbind();
            BoundItem = null;
        }

        /// <summary>
        /// Passes each of the changes to DoItem_PropertyChanged, at once or, with marshal, on the
        /// UI thread. Unbound, there is nothing to push (a row pushes its thumbnail's changes
        /// before binding it).
        /// </summary>
        internal void ForcePropertyChanged(PropertyChangedEventArgs[] changes, bool marshal = false)
        {
            if (!IsBound)
                return;
            foreach (var change in changes)
            {
                if (marshal)
                    Item_PropertyChanged(BoundItem, change);
                else
                    DoItem_PropertyChanged(BoundItem, change);
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Marshaller.MarshalTask(() =>
            {
                if (BoundItem == sender)
                    DoItem_PropertyChanged(sender, e);
            }, Activity);
        }

        private protected abstract void DoBind();
        private protected abstract void DoUnbind();
        private protected abstract void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e);
    }

    /// <summary>
    /// A nested binding inside a row binding, such as the thumbnail of a download row.
    /// </summary>
    internal abstract class NestedItemBinding<TViewModel, TViewModelBinder, TParentBinding, TParentItem, TSelf, TItem>
        : NestedItemBinding<TViewModel, TViewModelBinder, TSelf, TItem>
        where TViewModel : ObservableViewModel
        where TItem : ObservableObject
    {
        protected NestedItemBinding(Activity activity, Context context, TParentBinding parentBinding)
            : base(activity, context, null, default)
        {
        }
    }
}
