/*
 * Keeps a list of binding objects in step with an observable collection of items and attaches or
 * detaches property-changed handlers as items come and go. A caller forwards each
 * collection-changed event to UpdateBindingsFor, which reads the event's action. It wires handlers
 * to each new item and adds a binding pointing at it. For departing items it unwires handlers,
 * removes the matching binding and disposes it. The AddPropertyChangedEventHandlersFor methods do
 * the same handler wiring without keeping any bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Helpers
{
    public static class BindingHelper
    {
        /// <summary>
        /// Makes sure that list has at least as many <typeparamref name="U"/> instances as <paramref name="items"/>.
        /// </summary>
        public static void SynchronizeBindingsCountFor<T, U>(ObservableCollection<T> items, List<U> bindings)
            where T : ObservableObject where U : class, IBinding, new()
        {
            // Locks on the bindings list itself, so other code locking the same list is held off
            // while it grows; existing entries are never removed here, only new ones appended.
            lock (bindings)
            {
                while (bindings.Count < items.Count)
                {
                    bindings.Add(new U());
                }
            }
        }

        /// <summary>
        /// Ignores the item and returns a fresh U with its default constructor.
        /// </summary>
        static U DefaultBindingClassSelector<T, U>(T item)
            where T : ObservableObject where U : IBinding, new() => new U();

        /// <summary>
        /// Updates collection of <typeparamref name="U"/> that is bound to <paramref name="items"/> based on <paramref name="e"/> action.
        /// </summary>
        /// <param name="item_PropertyChanged">Events which will be processed for <typeparamref name="T"/> items.</param>
        public static void UpdateBindingsFor<T, U>(ObservableCollection<T> items, NotifyCollectionChangedEventArgs e, List<U> bindings, PropertyChangedEventHandler item_PropertyChanged, Func<T, U> bindingClassSelector = null)
            where T : ObservableObject where U : IBinding, new()
        {
            // Wraps the single handler into a one-pair sequence subscribing it on the item itself,
            // then defers to the general overload.
            UpdateBindingsFor(items, e, bindings, item => new (ObservableObject, PropertyChangedEventHandler)[] { (item, item_PropertyChanged) }, bindingClassSelector);
        }

        /// <summary>
        /// Both sequences default to empty rather than null, so readers can enumerate them without
        /// a null check.
        /// </summary>
        public class BindingsUpdateResult<U>
            where U : IBinding, new()
        {
            public IEnumerable<U> Added = Enumerable.Empty<U>();
            public IEnumerable<U> Removed = Enumerable.Empty<U>();
        }

        /// <summary>
        /// Updates collection of <typeparamref name="U"/> that is bound to <paramref name="items"/> based on <paramref name="e"/> action.
        /// </summary>
        /// <param name="itemAndHandlerSelectorFunction">Function which maps items to events which will be processed for <typeparamref name="T"/> items.</param>
        public static void UpdateBindingsFor<T, U>(ObservableCollection<T> items, NotifyCollectionChangedEventArgs e, List<U> bindings, Func<T, IEnumerable<(ObservableObject, PropertyChangedEventHandler)>> itemAndHandlerSelectorFunction, Func<T, U> bindingClassSelector = null, Func<U, U> onCreate = null)
            where T : ObservableObject where U : IBinding, new()
        {
            // Collects bindings taken out of the list so they can be disposed after the switch.
            var result = new List<U>();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    // New bindings are appended at the end of the list, not at the event's
                    // starting index, so binding order follows arrival rather than collection
                    // position.
                    foreach (T item in e.NewItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged += handler;
                        }

                        // Precedence: a bindingClassSelector wins; otherwise onCreate receives a
                        // fresh U and its result is used; otherwise a plain new U. Passing both
                        // means onCreate is never called here.
                        var binding = bindingClassSelector != null ? bindingClassSelector(item) : onCreate != null ? onCreate(new U()) : new U();
                        binding.BoundItem = item;
                        bindings.Add(binding);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:

                    foreach (T item in e.OldItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged -= handler;
                        }
                        // Finds the first binding whose BoundItem equals the item under ==; if the
                        // same item appears twice in OldItems, each pass removes one binding. No
                        // match is skipped silently.
                        var binding = bindings.Where(x => x.BoundItem == item).FirstOrDefault();
                        if (binding != null)
                        {
                            result.Add(binding);
                            bindings.Remove(binding);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                // Move shares this branch: old items lose their handlers and bindings, then the
                // same items get new handlers and new bindings appended at the end.
                case NotifyCollectionChangedAction.Move:

                    foreach (T item in e.OldItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged -= handler;
                        }
                        var binding = bindings.Where(x => x.BoundItem == item).FirstOrDefault();
                        if (binding != null)
                        {
                            result.Add(binding);
                            bindings.Remove(binding);
                        }
                    }
                    foreach (T item in e.NewItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged += handler;
                        }
                        // Unlike the Add branch, onCreate is not consulted here; without a
                        // selector a plain new U is used.
                        var binding = bindingClassSelector != null ? bindingClassSelector(item) : new U();
                        binding.BoundItem = item;
                        bindings.Add(binding);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:

                    foreach (var binding in bindings)
                    {
                        // Every remaining binding's BoundItem is cast to T and its handlers
                        // detached; the selector must return the same pairs it returned at attach
                        // time for the -= to match.
                        var item = (T)binding.BoundItem;
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged -= handler;
                        }
                    }
                    // Copies the list before Clear, since result would otherwise point to the same
                    // list and end up empty.
                    result = bindings.Select(x => x).ToList();
                    bindings.Clear();
                    break;
            }
            // Move is left out, so bindings removed during a move are dropped without Dispose; Add
            // disposes nothing.
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset or NotifyCollectionChangedAction.Replace)
            {
                foreach (var item in result)
                {
                    item.Dispose();
                }
            }
        }

        // Helper methods
        public static void AddPropertyChangedEventHandlersFor<T>(NotifyCollectionChangedEventArgs e, PropertyChangedEventHandler item_PropertyChanged) where T : ObservableObject
        {
            // Uses the item itself as the event source, so T serves as both item and source type.
            AddPropertyChangedEventHandlersFor<T, T>(e, item => new[] { (item, item_PropertyChanged) });
        }

        // Helper methods
        public static void AddPropertyChangedEventHandlersFor<U, T>(NotifyCollectionChangedEventArgs e, Func<U, IEnumerable<(T, PropertyChangedEventHandler)>> itemAndHandlerSelectorFunction) where U : ObservableObject where T : ObservableObject
        {
            // Only Add, Remove and Replace are handled; Move and Reset change no subscriptions, so
            // handlers on items cleared by a Reset stay attached.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    foreach (U item in e.NewItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged += handler;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:

                    foreach (U item in e.OldItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged -= handler;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:

                    foreach (U item in e.OldItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged -= handler;
                        }
                    }
                    foreach (U item in e.NewItems)
                    {
                        var itemAndHandlerPairs = itemAndHandlerSelectorFunction(item);
                        foreach (var (property, handler) in itemAndHandlerPairs)
                        {
                            property.PropertyChanged += handler;
                        }
                    }
                    break;
            }
        }
    }
}
