using System;
using System.Collections.Generic;
using System.Linq;
using DalbeNia.Emvvm.Base;

namespace DalbeNia.Emvvm
{
    /// <summary>
    /// The app-wide navigation stack of view models (index 0 is the root), the int handles that
    /// screens pass to each other in the "__vmr" intent extra, and the start, restart and restore
    /// flags. A view model leaves the stack deactivated; it is disposed, and its handles dropped,
    /// by PerformGarbageCollection once the navigation under way has completed and its screen has
    /// had time to let go of it.
    /// </summary>
    public static class State
    {
        private static readonly TimeSpan DisposalDelay = TimeSpan.FromSeconds(2);

        private static readonly List<ObservableViewModel> stack = new();
        private static readonly List<(ObservableViewModel ViewModel, DateTime RemovedAt)> removed = new();
        private static readonly Dictionary<int, ObservableViewModel> extras = new();
        private static int lastExtra;
        private static bool isNavigating;

        public static bool IsStartInProgress { get; private set; }
        public static bool IsRestartInProgress { get; private set; }
        public static bool IsRestorationInProgress { get; private set; }

        public static void NotifyStartInProgress() => IsStartInProgress = true;
        public static void NotifyStartComplete() => IsStartInProgress = false;
        public static void NotifyRestartInProgress() => IsRestartInProgress = true;
        public static void NotifyRestartCompleted() => IsRestartInProgress = false;
        public static void NotifyRestorationStart() => IsRestorationInProgress = true;

        /// <summary>
        /// Both callers pass false as the second value, whose meaning they do not show; it is
        /// not used.
        /// </summary>
        public static void NotifyRestorationCompleted(bool successful, bool unused) => IsRestorationInProgress = false;

        /// <summary>
        /// A copy of the stack, root first, so callers can enumerate it while screens change it.
        /// </summary>
        public static IEnumerable<ObservableViewModel> NavigationStack
        {
            get
            {
                lock (stack)
                    return stack.ToArray();
            }
        }

        /// <summary>
        /// Creates a view model, pushes it and activates it, see the overload taking a view model.
        /// </summary>
        public static bool TryActivateAndAddToStack<T>(Func<T, bool> onActivateNewViewModel, Action onRollback = null,
            Func<T, Func<T, bool>, Action, bool> viewModelActivator = null) where T : ObservableViewModel, new()
        {
            return TryActivateAndAddToStack(new T(), onActivateNewViewModel, onRollback, viewModelActivator);
        }

        /// <summary>
        /// Pushes viewModel and activates it through viewModelActivator, or its own Activate when
        /// that is null; onActivateNewViewModel is the success callback, which starts the screen.
        /// A false result, a failure callback or an exception takes the view model off the stack
        /// again and runs onRollback once.
        /// </summary>
        public static bool TryActivateAndAddToStack<T>(T viewModel, Func<T, bool> onActivateNewViewModel, Action onRollback,
            Func<T, Func<T, bool>, Action, bool> viewModelActivator) where T : ObservableViewModel
        {
            lock (stack)
            {
                stack.Add(viewModel);
                isNavigating = true;
            }

            var rolledBack = false;
            void Rollback()
            {
                if (rolledBack)
                    return;
                rolledBack = true;
                RemoveFromStack(viewModel);
                isNavigating = false;
                onRollback?.Invoke();
            }

            try
            {
                var activated = viewModelActivator != null
                    ? viewModelActivator(viewModel, onActivateNewViewModel, Rollback)
                    : viewModel.Activate(onActivateNewViewModel, Rollback);
                if (!activated)
                    Rollback();
                return activated;
            }
            catch (Exception)
            {
                Rollback();
                return false;
            }
        }

        /// <summary>
        /// Called by every screen once it shows its view model; until then removed view models
        /// are not disposed.
        /// </summary>
        public static void NotifyNavigationCompleted() => isNavigating = false;

        /// <summary>
        /// Takes the view model off the stack and deactivates it; one that is not on the stack is
        /// left alone.
        /// </summary>
        public static void RemoveFromStack(ObservableViewModel viewModel)
        {
            lock (stack)
            {
                if (!stack.Remove(viewModel))
                    return;
                removed.Add((viewModel, DateTime.Now));
            }

            if (viewModel.IsActive)
                viewModel.Deactivate();
        }

        /// <summary>
        /// Removes every view model above the first <paramref name="keep"/>, the top one first.
        /// </summary>
        public static void ResetToRoot(int keep)
        {
            foreach (var viewModel in NavigationStack.Skip(keep).Reverse())
                RemoveFromStack(viewModel);
        }

        /// <summary>
        /// Registers the view model under a new handle for the "__vmr" extra.
        /// </summary>
        public static int MakeExtra(ObservableViewModel viewModel)
        {
            lock (stack)
            {
                extras[++lastExtra] = viewModel;
                return lastExtra;
            }
        }

        /// <summary>
        /// The view model registered under the handle, or null for -1, an unknown handle or
        /// another type.
        /// </summary>
        public static T GetExtra<T>(int handle) where T : ObservableViewModel
        {
            lock (stack)
                return extras.TryGetValue(handle, out var viewModel) ? viewModel as T : null;
        }

        /// <summary>
        /// False for a handle from another process, which is how a screen recreated after the
        /// process died finds out that it must restart the app.
        /// </summary>
        public static bool HasExtra(int handle)
        {
            lock (stack)
                return extras.ContainsKey(handle);
        }

        /// <summary>
        /// Run on every engine tick: disposes the view models that left the stack at least
        /// DisposalDelay ago, when no navigation is under way, and drops their handles.
        /// </summary>
        public static void PerformGarbageCollection()
        {
            List<ObservableViewModel> disposable;
            lock (stack)
            {
                if (isNavigating)
                    return;
                var before = DateTime.Now - DisposalDelay;
                disposable = removed.Where(x => x.RemovedAt <= before && !stack.Contains(x.ViewModel)).Select(x => x.ViewModel).ToList();
                removed.RemoveAll(x => x.RemovedAt <= before);
                foreach (var handle in extras.Where(x => disposable.Contains(x.Value)).Select(x => x.Key).ToList())
                    extras.Remove(handle);
            }

            foreach (var viewModel in disposable)
                viewModel.Dispose();
        }
    }
}
