using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using BooruNav.Services;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Binding
{
    /// <summary>
    /// Keeps one TBinding per item of a view model's collection for a list that is not a
    /// RecyclerView. The subclass's Items_CollectionChanged gets every change; BindTo replays the
    /// items already present as an Add, and Unbind ends with a Reset while still bound.
    /// </summary>
    internal abstract class SimpleCollectionBinder<TViewModel, TViewModelBinder, TItem, TBinding>
        where TViewModel : ObservableViewModel
        where TViewModelBinder : class
        where TItem : ObservableObject
        where TBinding : class, IBinding, new()
    {
        internal Activity Activity { get; private set; }
        internal Context Context { get; private set; }
        internal TViewModel ViewModel { get; private set; }
        internal TViewModelBinder ViewModelBinder { get; private set; }
        internal ObservableCollection<TItem> Items { get; private set; }
        internal List<TBinding> Bindings { get; } = new();
        internal bool IsBound { get; private set; }

        internal abstract void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e);

        internal void BindTo(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder, ObservableCollection<TItem> items)
        {
            Unbind();
            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            ViewModelBinder = viewModelBinder;
            Items = items;
            IsBound = true;
            Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items.ToList()));
            items.CollectionChanged += Items_CollectionChanged;
        }

        internal void Unbind()
        {
            if (!IsBound)
                return;
            Items.CollectionChanged -= Items_CollectionChanged;
            Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            IsBound = false;
            Activity = null;
            Context = null;
            ViewModel = null;
            ViewModelBinder = null;
            Items = null;
        }

        /// <summary>
        /// For a change of the item sender, runs update with that item's binding on the UI
        /// thread, unless the binder is unbound by then, the binding shows another item, or its
        /// views are not built yet (GetView builds them from the item as it then is).
        /// </summary>
        protected void CheckIsBoundAndMarshallForItem(object sender, PropertyChangedEventArgs e, Action<TBinding, TItem, PropertyChangedEventArgs> update)
        {
            if (!IsBound || sender is not TItem item)
                return;
            TBinding binding;
            lock (Bindings)
                binding = Bindings.FirstOrDefault(x => x.BoundItem == item);
            if (binding == null)
                return;
            Marshaller.MarshalTask(() =>
            {
                if (IsBound && binding.BoundItem == item && (binding is not IUIBinding ui || ui.CanBeUsed()))
                    update(binding, item, e);
            }, Activity);
        }
    }
}
