using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using BooruNav.Models;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using DalbeNia.Enums;
using DalbeNia.Services;

namespace BooruNav.Services
{
    /// <summary>
    /// Saves the navigation stack ("s/&lt;index&gt;") and the tracked navigation engines
    /// ("n/&lt;index&gt;", their items in "nb") to the State folder while the app runs, tells the
    /// start-up whether a saved state can be restored, and restores it by replaying the stack
    /// through the view model mappings.
    /// </summary>
    internal class StateEngine : Engine
    {
        internal enum StateRestoreStatus { NoStateSaved, AutomaticRestore, PromptForRestore }

        private static readonly TimeSpan IntervalBetweenSaves = TimeSpan.FromSeconds(3);
        private const int MaxFailedSavingAttempts = 3;

        private readonly IList<NavigationEngine> trackedEngines;
        private DateTime lastSaveTime = DateTime.MinValue;
        private int failedSavingAttempts = 0;
        private int clearingCount = 0;
        private bool invalidState = false;

        internal StateEngine(IList<NavigationEngine> trackedEngines)
        {
            this.trackedEngines = trackedEngines;
        }

        internal bool CanSaveState => State.SettingsSet?.DeviceSettings?.ShouldSaveState == true && AttemptedRestore && failedSavingAttempts < MaxFailedSavingAttempts;
        internal bool ClearingState => clearingCount > 0;
        /// <summary>
        /// Navigation engines do nothing until this is set, by a restore (even a failed one) or
        /// by NotifyStateSavingDisabled.
        /// </summary>
        internal bool AttemptedRestore { get; private set; }
        internal NavigationEngine RestoringNavigationEngine { get; set; }
        internal NavigationContext RestoringNavigationContext { get; set; }

        internal void NotifyInvalidState() => invalidState = true;
        internal void NotifySuccessfulStateSavingAttempt() => failedSavingAttempts = 0;
        internal void NotifyFailedStateSavingAttempt() => failedSavingAttempts++;
        internal void NotifyStateSavingDisabled() => AttemptedRestore = true;

        /// <summary>
        /// Nothing is saved without the stack and the root engine. A process the system
        /// recreated mid-session is restored without asking.
        /// </summary>
        internal async Task<StateRestoreStatus> CheckIfThereIsAnStateToRestore()
        {
            if (invalidState || !await FileManager.ExistsAsync(AppFolder.State, Path.Combine("s", "0")).ConfigureAwait(false)
                || !await FileManager.ExistsAsync(AppFolder.State, Path.Combine("n", "0")).ConfigureAwait(false))
                return StateRestoreStatus.NoStateSaved;
            return State.ShouldRestoreData ? StateRestoreStatus.AutomaticRestore : StateRestoreStatus.PromptForRestore;
        }

        /// <summary>
        /// Loads the root engine with its saved items and the stack, then, on the UI thread, opens
        /// each saved screen through its mapping and calls onSuccess. An invalid or unreadable
        /// state calls onFailure instead.
        /// </summary>
        internal async Task<bool> RestoreState(Activity frame, Func<bool> onSuccess, Func<bool> onFailure)
        {
            try
            {
                if (invalidState)
                    throw new InvalidOperationException("The saved state is not valid");

                var enginePath = Path.Combine("n", "0");
                var engine = await SettingsManager.TryLoadingStatefulAsJson<NavigationEngine>(AppFolder.State, enginePath,
                    await SettingsManager.ExistsAsync(AppFolder.State, enginePath).ConfigureAwait(false), CompressionAlgorithm.GZipFast).ConfigureAwait(false);
                var batches = (await FileManager.ReadObjectsFromJSONFolderAsync<ImageDataItem[]>(AppFolder.State, Path.Combine("nb", engine.GUID), CompressionAlgorithm.GZipFast).ConfigureAwait(false))
                    .ToDictionary(x => Path.GetFileName(x.Item1), x => x.Item2);
                foreach (var batch in engine.SavedBatches)
                {
                    var items = batches[batch].Select(ImageDataItemPropagator.Propagate).ToList();
                    DownloadManager.SetOptimalBooruProfileForView(items, State.SettingsSet.LocalSettings.SelectedBooruProfileItem);
                    foreach (var item in items)
                        engine.Items.Add(item);
                }

                var entries = new List<ViewModelEntry>();
                for (var i = 0; await FileManager.ExistsAsync(AppFolder.State, Path.Combine("s", i.ToString())).ConfigureAwait(false); i++)
                {
                    var entryPath = Path.Combine("s", i.ToString());
                    entries.Add(await SettingsManager.TryLoadingStatefulAsJson<ViewModelEntry>(AppFolder.State, entryPath,
                        await SettingsManager.ExistsAsync(AppFolder.State, entryPath).ConfigureAwait(false), CompressionAlgorithm.GZipFast).ConfigureAwait(false));
                }
                if (entries.Count == 0 || entries.Any(x => x?.Value is null))
                    throw new InvalidDataException("The saved navigation stack can't be read");

                RestoringNavigationEngine = engine;
                AttemptedRestore = true;
                var restored = new TaskCompletionSource<bool>();
                Marshaller.MarshalTask(() =>
                {
                    try
                    {
                        foreach (var entry in entries)
                            ViewModelManager.GetMappingFor(entry.Kind).NavigateToView(frame, entry.Value, false);
                        restored.SetResult(onSuccess());
                    }
                    catch (Exception)
                    {
                        onFailure();
                        restored.SetResult(false);
                    }
                });
                return await restored.Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                AttemptedRestore = true;
                onFailure();
                return false;
            }
        }

        /// <summary>
        /// Deletes every saved file; while it runs no state is saved.
        /// </summary>
        internal async Task ClearState()
        {
            Interlocked.Increment(ref clearingCount);
            try
            {
                foreach (var folder in new[] { "s", "n", "nb" })
                {
                    try
                    {
                        if (await FileManager.ExistsAsync(AppFolder.State, folder).ConfigureAwait(false))
                            await FileManager.DeleteAsync(AppFolder.State, folder).ConfigureAwait(false);
                    }
                    catch (Exception) { }
                }
                invalidState = false;
            }
            finally
            {
                Interlocked.Decrement(ref clearingCount);
            }
        }

        /// <summary>
        /// Every few seconds writes the screens of the stack that have a restore mapping (a
        /// non-empty Kind), drops entries the stack no longer has, and lets each tracked engine
        /// save its own state under its position.
        /// </summary>
        protected override async Task<int> OnLoopTick(CancellationToken cancellationToken)
        {
            if (!State.IsInitialized || !CanSaveState || ClearingState || lastSaveTime + IntervalBetweenSaves > DateTime.Now)
                return 0;
            lastSaveTime = DateTime.Now;

            var stack = DalbeNia.Emvvm.State.NavigationStack.Where(x => !string.IsNullOrEmpty(x.Kind)).ToList();
            for (var i = 0; i < stack.Count; i++)
                if (!await SettingsManager.TrySavingStatefulAsJson(new ViewModelEntry { Kind = stack[i].Kind, Value = stack[i] }, AppFolder.State,
                        Path.Combine("s", i.ToString()), CompressionAlgorithm.GZipFast).ConfigureAwait(false))
                    NotifyFailedStateSavingAttempt();
            for (var i = stack.Count; await FileManager.ExistsAsync(AppFolder.State, Path.Combine("s", i.ToString())).ConfigureAwait(false); i++)
                await FileManager.DeleteAsync(AppFolder.State, Path.Combine("s", i.ToString())).ConfigureAwait(false);

            List<NavigationEngine> engines;
            lock (trackedEngines)
                engines = trackedEngines.ToList();
            for (var i = 0; i < engines.Count; i++)
                await engines[i].SaveCurrentState(i).ConfigureAwait(false);

            return 0;
        }
    }
}
