using DalbeNia.Emvvm.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Describes a class that acts as a processing engine and is capable of being
    /// controlled from an external class
    /// </summary>
    public interface IEngine<TStatus>
    {
        /// <summary>
        /// Notifies when the queue engine has failed to execute a certain element
        /// in the pipeline
        /// </summary>
        event Action<IEngine<TStatus>, TStatus> OnExecutionFailed;

        /// <summary>
        /// Gets the current background thread assigned to the queue's processing
        /// elements
        /// </summary>
        Thread ExecutionThread { get; }

        /// <summary>
        /// Gets the current status of the engine
        /// </summary>
        TStatus Status { get; }

        /// <summary>
        /// Restarts the queue engine
        /// </summary>
        /// <returns>
        /// A Task that represents the work required to restart the
        /// engine (which sometimes requires awaiting so that the
        /// processing thread terminates execution)
        /// </returns>
        Task<bool> RestartAsync();

        /// <summary>
        /// Starts the queue engine.
        /// </summary>
        /// <param name="force">
        /// Whether to force the engine to start even if it's
        /// already running
        /// </param>
        /// <returns>true if the engine started, false otherwise</returns>
        bool Start(bool force = false);

        /// <summary>
        /// Stops the queue engine
        /// </summary>
        Task<bool> StopAsync();
    }
}
