using System;
using System.Threading;
using System.Threading.Tasks;

namespace BooruNav.Models
{
    /// <summary>
    /// Paces a stepped animation of StepsCount steps, StepDuration apart. Every Start or Cancel
    /// begins a new generation, and a loop holding an older generation stops at its next step.
    /// </summary>
    internal class AnimationState
    {
        private int generation;

        internal TimeSpan StepDuration { get; set; }
        internal int StepsCount { get; set; }
        internal int CurrentStep { get; private set; }
        internal int Generation => generation;
        /// <summary>
        /// When the animation begun by the last Start ends.
        /// </summary>
        internal DateTime EndTime { get; private set; }

        internal int Start()
        {
            CurrentStep = 0;
            EndTime = DateTime.Now + StepDuration * StepsCount;
            return Interlocked.Increment(ref generation);
        }

        internal void Cancel() => Interlocked.Increment(ref generation);

        /// <summary>
        /// Waits one step and advances; false once the generation is stale or the steps are used up.
        /// </summary>
        internal async Task<bool> NextStepAsync(int gen)
        {
            await Task.Delay(StepDuration).ConfigureAwait(false);
            return gen == generation && ++CurrentStep < StepsCount;
        }

        /// <summary>
        /// Waits until EndTime, unless the generation is already stale.
        /// </summary>
        internal async Task LastStepAsync(int gen)
        {
            var remaining = EndTime - DateTime.Now;
            if (gen == generation && remaining > TimeSpan.Zero)
                await Task.Delay(remaining).ConfigureAwait(false);
        }
    }
}
