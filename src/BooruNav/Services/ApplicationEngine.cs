/*
 * Runs the client's background engine loop and owns a StateEngine plus a list of NavigationEngines
 * that it starts, restarts and stops along with itself. State save and restore calls are forwarded
 * to the StateEngine, which is built over the same navigation engine list. Each loop tick brings
 * stopped navigation engines back up, runs garbage collection, pending operations, downloads and
 * tag identification, and periodically pulls and pushes settings and submits queued favorites. The
 * tick returns the pending work reported by the operations and download managers.
 */
using BooruNav.Interfaces;
using BooruNav.Models.Settings;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Services;
using DalbeNia.Models.Settings;
using DalbeNia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.Runtime;
using Android.Content;
using Android.App;
using Android.Views;
using static Android.OS.CountDownTimer;

namespace BooruNav.Services
{
    // Client-side (Booru) specific
    class ApplicationEngine : DalbeNia.Emvvm.Services.Engine
    {
        /// <summary>
        /// Created in the constructor with the same navigationEngines list instance, so both
        /// engines work on one tracked set.
        /// </summary>
        private StateEngine _stateEngine;

        private ApplicationMode applicationMode;

        /// <summary>
        /// The three timestamps start at construction time, so the first settings pull, settings
        /// push and favorites submission each wait one full interval (27, 47 and 70 seconds) after
        /// the engine is created.
        /// </summary>
        private DateTime LastPushFavoritesTime = DateTime.Now;
        private TimeSpan IntervalBetweenPushFavorites = TimeSpan.FromSeconds(70);

        private DateTime LastPushSyncTime = DateTime.Now;
        private TimeSpan IntervalBetweenPushSyncs = TimeSpan.FromSeconds(47);

        private DateTime LastPullSyncTime = DateTime.Now;
        private TimeSpan IntervalBetweenPullSyncs = TimeSpan.FromSeconds(27);

        /// <summary>
        /// Guarded by lock(navigationEngines) in the add, remove, start and switching paths.
        /// </summary>
        readonly IList<NavigationEngine> navigationEngines = new List<NavigationEngine>();

        internal ApplicationEngine() : base()
        {
            _stateEngine = new StateEngine(navigationEngines);
        }

        internal ApplicationMode ApplicationMode
        {
            get { return applicationMode; }
            set
            {
                SetProperty(ref applicationMode, value);
            }
        }

        internal bool CanSaveState
        {
            get => _stateEngine.CanSaveState;
        }

        internal bool ClearingState
        {
            get => _stateEngine.ClearingState;
        }

        internal bool AttemptedRestore
        {
            get => _stateEngine.AttemptedRestore; 
        }

        internal Task<bool> RestoreState(Activity Frame, Func<bool> onSuccess, Func<bool> onFailure)
        {
            return _stateEngine.RestoreState(Frame, onSuccess, onFailure);
        }

        internal Task<StateEngine.StateRestoreStatus> CheckIfThereIsAnStateToRestore()
        {
            return _stateEngine.CheckIfThereIsAnStateToRestore();
        }

        internal void NotifyInvalidState() => _stateEngine.NotifyInvalidState();
        internal void NotifySuccessfulStateSavingAttempt() => _stateEngine.NotifySuccessfulStateSavingAttempt();
        internal void NotifyFailedStateSavingAttempt() => _stateEngine.NotifyFailedStateSavingAttempt();
        internal void NotifyStateSavingDisabled() => _stateEngine.NotifyStateSavingDisabled();

        internal Task ClearState() => _stateEngine.ClearState();

        internal NavigationEngine RestoringNavigationEngine
        {
            get => _stateEngine.RestoringNavigationEngine;
            set => _stateEngine.RestoringNavigationEngine = value;
        }
        internal BooruNav.Models.NavigationContext RestoringNavigationContext
        {
            get => _stateEngine.RestoringNavigationContext;
            set => _stateEngine.RestoringNavigationContext = value;
        }

        public override bool Start(bool force = false)
        {
            // The && short-circuits: the state engine starts only when the base start returns
            // true, and the result is true only if both started.
            var ret = base.Start(force) && _stateEngine.Start(force);

            return ret;
        }

        internal void EnsureRunning()
        {
            // The return values are ignored; only tracked engines that are not resetting are
            // started.
            Start();
            _stateEngine.Start();

            lock (navigationEngines)
            {
                foreach (var navigationEngine in navigationEngines)
                {
                    // This is so we avoid starting a navigation engine that is going to reset.
                    if (!navigationEngine.IsResetting)
                        navigationEngine.Start();
                }
            }
        }
        public override async Task<bool> RestartAsync()
        {
            var verdict = await base.RestartAsync();

            // The state engine restarts only after a successful base restart; navigation engines
            // restart in either case and their results do not affect the verdict.
            if(verdict) verdict = await _stateEngine.RestartAsync();

            foreach (var navigationEngine in navigationEngines)
            {
                _ = await navigationEngine.RestartAsync();
            }

            return verdict;
        }

        public override async Task<bool> StopAsync()
        {
            var verdict = await base.StopAsync();

            // Same order as RestartAsync: the state engine stops only after a successful base
            // stop, and every navigation engine is stopped regardless with its result discarded.
            if(verdict) verdict = await _stateEngine.StopAsync();

            foreach (var navigationEngine in navigationEngines)
            {
                _ = await navigationEngine.StopAsync();
            }

            return verdict;
        }

        protected override async Task<int> OnLoopTick(System.Threading.CancellationToken cancellationToken)
        {
            // Each step sits in its own try block so an exception in one does not skip the steps
            // after it.
            try
            {
                if (State.IsInitialized)
                {
                    var stateEngine = _stateEngine;

                    if (!(stateEngine.IsRunning))
                        stateEngine.Start();

                    lock (navigationEngines)
                    {
                        foreach (var navigationEngine in navigationEngines)
                        {
                            // Only engines allowed to run, not about to reset, and neither Running
                            // nor Idle are started, so an engine already working or waiting is
                            // left alone.
                            if (navigationEngine.CanRun && !navigationEngine.IsResetting
                                    && navigationEngine.Status != DalbeNia.Emvvm.Enums.EngineStatusCode.Running
                                    && navigationEngine.Status != DalbeNia.Emvvm.Enums.EngineStatusCode.Idle)
                            {
                                navigationEngine.Start();
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { /*ignored*/ }

            try
            {
                DalbeNia.Emvvm.State.PerformGarbageCollection();
            }
            catch (Exception e) { /* Ignored */ }

            var workPending = 0;

            try
            {
                workPending += await OperationsManager.ExecuteIfPendingAndNotBusy();
            }
            catch (Exception ex) { /* Ignored */ }

            try
            {
                workPending += DownloadManager.StartIfPendingAndNotBusy();
            }
            catch (Exception ex) { /* Ignored */ }

            try
            {
                // A tag identifier needing reload is reinitialized first so that, if that makes it
                // ready, identification can run in the same tick.
                if (State.TagIdentifier.RequiresReloading)
                    await State.TagIdentifier.Initialize();

                if (State.TagIdentifier.IsReady)
                    await State.TagIdentifier.IdentifyIfPending();
            }
            catch (Exception ex) { /* Ignored */ }

            // The timestamp is written before the call as well as after: the early write makes a
            // call that throws still wait a full interval before retrying, and the late write
            // measures the next interval from completion. ConfigureAwait(false) lets the rest of
            // the tick continue on any thread.
            if (State.ApiService.CanRunSync && (LastPullSyncTime.Add(IntervalBetweenPullSyncs) < DateTime.Now))
            {
                LastPullSyncTime = DateTime.Now;
                await State.ApiService.PullSettingsAsync().ConfigureAwait(false);
                LastPullSyncTime = DateTime.Now;
            }

            if (State.ApiService.CanRunSync && (LastPushSyncTime.Add(IntervalBetweenPushSyncs) < DateTime.Now))
            {
                LastPushSyncTime = DateTime.Now;
                await State.ApiService.PushSettingsAsync().ConfigureAwait(false);
                LastPushSyncTime = DateTime.Now;
            }

            if (State.ApiService.CanSyncFavorites && (LastPushFavoritesTime.Add(IntervalBetweenPushFavorites) < DateTime.Now))
            {
                LastPushFavoritesTime = DateTime.Now;
                await State.ApiService.SubmitQueuedItemsAsync().ConfigureAwait(false);
                LastPushFavoritesTime = DateTime.Now;
            }

            return workPending;
        }

        /// <summary>
        /// List.Add does not check for duplicates, so tracking an engine twice lists it twice; the
        /// engine is returned so callers can track and assign in one expression.
        /// </summary>
        internal NavigationEngine TrackNavigationEngine(NavigationEngine engine)
        {
            lock (navigationEngines)
            {
                navigationEngines.Add(engine);
            }

            return engine;
        }

        /// <summary>
        /// List.Remove removes only the first occurrence and does nothing if the engine is absent.
        /// </summary>
        internal void RemoveNavigationEngine(NavigationEngine engine)
        {
            lock (navigationEngines)
            {
                navigationEngines.Remove(engine);
            }
        }

        internal void ChainPerformFastBooruAPISwitching(NavigationEngine sender)
        {
            var priorEngine = sender;

            lock (navigationEngines)
            {
                // IndexOf gives -1 for an untracked sender, clamped to 0. The loop brings index to
                // 0, so with any engine tracked the API service state is cleared and the first
                // tracked engine is reset; with none tracked the sender itself is reset, after the
                // lock is released.
                var index = Math.Max(navigationEngines.IndexOf(sender), 0);

                for (; index > 0; index--)
                { }

                if (index < navigationEngines.Count)
                {
                    if (index == 0)
                        State.ApiService.ClearState();

                    priorEngine = navigationEngines.ElementAt(index);
                }
            }

            priorEngine.RequestReset();
        }
    }
}
