using System;
using System.Threading;
using System.Threading.Tasks;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// Runs OnLoopTick over and over on its own background thread. A tick that reports pending
    /// work (a result above zero) leaves the engine Running and is followed after BusyDelay; one
    /// that reports none leaves it Idle and is followed after IdleDelay. A tick that throws
    /// leaves the engine Faulted, ends the loop and raises OnExecutionFailed.
    /// </summary>
    public abstract class Engine : ObservableObject, IEngine<EngineStatusCode>
    {
        private static readonly TimeSpan BusyDelay = TimeSpan.FromMilliseconds(10);
        private static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(100);

        private readonly object engineLock = new();
        private CancellationTokenSource cancellationTokenSource;
        private EngineStatusCode status;

        public event Action<IEngine<EngineStatusCode>, EngineStatusCode> OnExecutionFailed;

        public Thread ExecutionThread { get; private set; }

        public EngineStatusCode Status
        {
            get => status;
            private set => SetProperty(ref status, value);
        }

        public bool IsRunning => Status is EngineStatusCode.Running or EngineStatusCode.Idle;

        protected Engine()
        {
        }

        /// <summary>
        /// Returns the number of pending work items; zero means idle.
        /// </summary>
        protected abstract Task<int> OnLoopTick(CancellationToken cancellationToken);

        /// <summary>
        /// Starts the loop on a new thread. A running engine is left alone and false returned,
        /// unless force is set: then its loop is cancelled and a new one started.
        /// </summary>
        public virtual bool Start(bool force = false)
        {
            lock (engineLock)
            {
                if (IsRunning && !force)
                    return false;

                cancellationTokenSource?.Cancel();
                var tokenSource = cancellationTokenSource = new CancellationTokenSource();
                Status = EngineStatusCode.Running;
                ExecutionThread = new Thread(() => Loop(tokenSource.Token)) { IsBackground = true };
                ExecutionThread.Start();
                return true;
            }
        }

        /// <summary>
        /// Cancels the loop and waits for the current tick to end, except when called from the
        /// loop's own thread.
        /// </summary>
        public virtual async Task<bool> StopAsync()
        {
            Thread thread;
            lock (engineLock)
            {
                cancellationTokenSource?.Cancel();
                thread = ExecutionThread;
                Status = EngineStatusCode.Stopped;
            }

            if (thread != null && thread != Thread.CurrentThread)
                await Task.Run(() => thread.Join()).ConfigureAwait(false);
            return true;
        }

        public virtual async Task<bool> RestartAsync()
        {
            return await StopAsync().ConfigureAwait(false) && Start();
        }

        /// <summary>
        /// Cancels the loop without waiting for it and sets the given status; meant for the loop's
        /// own thread, which ends after the current tick.
        /// </summary>
        private protected void Abort(EngineStatusCode newStatus)
        {
            lock (engineLock)
            {
                cancellationTokenSource?.Cancel();
                Status = newStatus;
            }
        }

        private protected virtual void WaitBeforeTick(CancellationToken cancellationToken)
        {
        }

        private void Loop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                WaitBeforeTick(cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                    return;

                int pending;
                try
                {
                    pending = OnLoopTick(cancellationToken).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    lock (engineLock)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        Status = EngineStatusCode.Faulted;
                    }
                    OnExecutionFailed?.Invoke(this, EngineStatusCode.Faulted);
                    return;
                }

                lock (engineLock)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    Status = pending > 0 ? EngineStatusCode.Running : EngineStatusCode.Idle;
                }
                cancellationToken.WaitHandle.WaitOne(pending > 0 ? BusyDelay : IdleDelay);
            }
        }
    }
}
