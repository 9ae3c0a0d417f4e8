using System.Threading;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// An engine whose state is saved as JSON (the members a subclass marks [JsonProperty]) and
    /// that the view models using it count: the first reference makes it ready to start, and
    /// while no view model refers to it a non-root engine is frozen, its loop waiting before the
    /// next tick until a reference or Unfreeze lets it go on.
    /// </summary>
    public abstract class StatefulEngine : Engine, IStatefulAsJson
    {
        private readonly bool isRoot;
        private readonly ManualResetEventSlim unfrozen = new(true);
        private int references;
        private bool readyToStart;

        internal bool ResetRequested { get; set; }
        internal bool IsResetting { get; set; }

        /// <summary>
        /// True from NotifyMaterialized until the next InvalidateMaterialized: the saved state is
        /// current.
        /// </summary>
        internal bool IsMaterialized { get; private set; }

        /// <summary>
        /// True on the engine's own loop thread, where saving must not run.
        /// </summary>
        internal bool ThreadConflict => ExecutionThread == Thread.CurrentThread;

        /// <summary>
        /// The JSON last saved or loaded for this engine, kept by SettingsManager so an unchanged
        /// state is not written again.
        /// </summary>
        string IStatefulAsJson.StateJson { get; set; }

        protected StatefulEngine() : this(false)
        {
        }

        protected StatefulEngine(bool isRoot)
        {
            this.isRoot = isRoot;
        }

        /// <summary>
        /// Runs once, on the first NotifyAsReferenced.
        /// </summary>
        protected internal virtual void OnReadyToStart()
        {
        }

        internal void NotifyAsReferenced()
        {
            bool first;
            lock (unfrozen)
            {
                references++;
                first = !readyToStart;
                readyToStart = true;
            }
            Unfreeze();
            if (first)
                OnReadyToStart();
        }

        internal void NotifyAsDereferenced()
        {
            lock (unfrozen)
            {
                if (--references <= 0 && !isRoot)
                    unfrozen.Reset();
            }
        }

        internal void Unfreeze() => unfrozen.Set();

        internal void InvalidateMaterialized() => IsMaterialized = false;
        internal void NotifyMaterialized() => IsMaterialized = true;

        private protected override void WaitBeforeTick(CancellationToken cancellationToken)
        {
            try
            {
                unfrozen.Wait(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
            }
        }
    }
}
