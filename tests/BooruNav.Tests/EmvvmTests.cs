/*
 * Drives the static EmvvmState and the engine base class directly, with no Android screens
 * involved. Two small view model subclasses count their deactivations or carry one JSON-named
 * property. An Engine subclass counts its ticks and lets a test swap in what each tick does. The
 * stack tests record how deep the stack already was and remove whatever they pushed, so other
 * tests find it as before.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using Xunit;
using EmvvmState = DalbeNia.Emvvm.State;

namespace BooruNav.Tests
{
    // The navigation stack, the "__vmr" handles and the engine loop of the DalbeNia.Emvvm
    // framework. The stack is process-wide, so the tests only look at what they pushed.
    public class EmvvmTests
    {
        class PageViewModel : ObservableViewModel
        {
            /// <summary>
            /// Counts Deactivate calls so the tests can check that a pop, a reset or a failed
            /// activation deactivates a view model exactly once.
            /// </summary>
            internal int Deactivations;
            public override void Deactivate() { Deactivations++; base.Deactivate(); }
        }

        // A kind that is saved with the stack, like the app's "p" or "vt".
        class SavedPageViewModel : ObservableViewModel
        {
            public SavedPageViewModel() { Kind = "emvvm-test"; }
            /// <summary>
            /// The restore test sets this to 7 and expects 7 back after the round trip through
            /// JSON, while Unsaved, which has no attribute, comes back as 0.
            /// </summary>
            [JsonProperty("si")] internal int SelectedIndex { get; set; }
            internal int Unsaved { get; set; }
        }

        class TickingEngine : Engine
        {
            /// <summary>
            /// OnLoopTick runs on the engine's execution thread while the test thread reads this
            /// count, so it is raised with Interlocked.
            /// </summary>
            internal int Ticks;
            /// <summary>
            /// By default a tick returns 0; the fault test swaps in a delegate that throws.
            /// </summary>
            internal Func<int> Tick = () => 0;
            protected override Task<int> OnLoopTick(CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref Ticks);
                return Task.FromResult(Tick());
            }
        }

        /// <summary>
        /// The activator captures the instance the framework created and returns true to accept it,
        /// so the caller gets back the very view model that was pushed.
        /// </summary>
        static PageViewModel Push()
        {
            PageViewModel pushed = null;
            Assert.True(EmvvmState.TryActivateAndAddToStack<PageViewModel>(vm => { pushed = vm; return true; }));
            return pushed;
        }

        [Fact]
        public void Stack_PushPopAndResetToRoot()
        {
            // Entries already on the shared stack are skipped in the assertions below.
            var below = EmvvmState.NavigationStack.Count();
            var root = Push();
            var middle = Push();
            var top = Push();
            Assert.Equal(new ObservableViewModel[] { root, middle, top }, EmvvmState.NavigationStack.Skip(below));

            EmvvmState.RemoveFromStack(top);
            Assert.Equal(1, top.Deactivations);
            Assert.Equal(middle, EmvvmState.NavigationStack.Last());

            Push();
            Push();
            // The test expects that `below + 1` entries remain, which are the earlier ones plus
            // root. With below = 2, three entries are kept and the two extra pushes and middle
            // come off, so middle is deactivated once.
            EmvvmState.ResetToRoot(below + 1);
            Assert.Equal(root, EmvvmState.NavigationStack.Last());
            Assert.Equal(1, middle.Deactivations);
            EmvvmState.RemoveFromStack(root);
        }

        [Fact]
        public void FailedActivation_TakesTheViewModelOffTheStackAndRollsBackOnce()
        {
            var rollbacks = 0;
            PageViewModel created = null;
            var result = EmvvmState.TryActivateAndAddToStack<PageViewModel>(vm => { created = vm; return false; },
                () => rollbacks++);

            Assert.False(result);
            Assert.Equal(1, rollbacks);
            Assert.DoesNotContain(created, EmvvmState.NavigationStack);
            Assert.Equal(1, created.Deactivations);

            // An activator that refuses before Activate leaves nothing to deactivate.
            result = EmvvmState.TryActivateAndAddToStack<PageViewModel>(vm => true, () => rollbacks++,
                (vm, onSuccess, onFailure) => { created = vm; return false; });
            Assert.False(result);
            Assert.Equal(2, rollbacks);
            // `created` is now the second instance, refused by the activator before Activate ran,
            // so its count stays 0 even though rollback ran.
            Assert.Equal(0, created.Deactivations);
        }

        [Fact]
        public void Extra_RoundTripsTheViewModel()
        {
            var viewModel = Push();
            // The handle is an int standing for the view model; -1 is not one, and the test
            // expects a false or null result for it rather than an exception.
            var handle = EmvvmState.MakeExtra(viewModel);

            Assert.True(EmvvmState.HasExtra(handle));
            Assert.Same(viewModel, EmvvmState.GetExtra<PageViewModel>(handle));
            Assert.False(EmvvmState.HasExtra(-1));
            Assert.Null(EmvvmState.GetExtra<PageViewModel>(-1));
            EmvvmState.RemoveFromStack(viewModel);
        }

        [Fact]
        public void Stack_SavedAsJson_IsReopenedThroughItsMapping()
        {
            ObservableViewModel reopened = null;
            // The mapping's NavigateToView keeps the view model it is given instead of opening a
            // view, so the restore can be checked without a frame.
            ViewModelManager.SetupMappings(new Dictionary<string, ViewModelMapping>
            {
                { "emvvm-test", new ViewModelMapping { ViewModelType = typeof(SavedPageViewModel), NavigateToView = (frame, viewModel, animate) => reopened = viewModel } }
            });
            var page = new SavedPageViewModel { SelectedIndex = 7, Unsaved = 3 };
            Assert.True(EmvvmState.TryActivateAndAddToStack(page, vm => true, null, null));

            var json = JsonConvert.SerializeObject(EmvvmState.NavigationStack.Where(x => x.Kind == "emvvm-test")
                .Select(x => new ViewModelEntry { Kind = x.Kind, Value = x }).ToList());
            // The page is removed before the replay, so the view model that reaches the mapping is
            // a freshly deserialized one, which NotSame confirms.
            EmvvmState.RemoveFromStack(page);
            foreach (var entry in JsonConvert.DeserializeObject<List<ViewModelEntry>>(json))
                ViewModelManager.GetMappingFor(entry.Kind).NavigateToView(null, entry.Value, false);

            var restored = Assert.IsType<SavedPageViewModel>(reopened);
            Assert.NotSame(page, restored);
            Assert.Equal(7, restored.SelectedIndex);
            Assert.Equal(0, restored.Unsaved);
            // An entry of a kind without mapping reads as null, so a restore can tell it apart.
            Assert.Null(JsonConvert.DeserializeObject<ViewModelEntry>("{\"k\":\"unmapped\",\"v\":{}}"));
        }

        [Fact]
        public async Task Engine_StartsTicksAndStops()
        {
            var engine = new TickingEngine();
            Assert.Equal(EngineStatusCode.NotStarted, engine.Status);

            Assert.True(engine.Start());
            // A second Start on a running engine returns false. The spin then waits up to 5 s for
            // at least one tick and the Idle status.
            Assert.False(engine.Start());
            Assert.True(SpinWait.SpinUntil(() => engine.Ticks > 0 && engine.Status == EngineStatusCode.Idle, 5000));

            Assert.True(await engine.StopAsync());
            Assert.Equal(EngineStatusCode.Stopped, engine.Status);
            Assert.False(engine.ExecutionThread.IsAlive);
            var ticks = engine.Ticks;
            // The count is unchanged after 250 ms, which shows that no tick ran once StopAsync
            // returned.
            Thread.Sleep(250);
            Assert.Equal(ticks, engine.Ticks);
        }

        [Fact]
        public void Engine_FaultingTickReportsFailureAndEndsTheLoop()
        {
            var engine = new TickingEngine { Tick = () => throw new InvalidOperationException() };
            var failed = new ManualResetEventSlim();
            engine.OnExecutionFailed += (sender, status) => failed.Set();

            engine.Start();

            // Waits up to 5 s for OnExecutionFailed, then for the thread to end. A count of
            // exactly 1 shows the loop ran no tick after the throw.
            Assert.True(failed.Wait(5000));
            Assert.True(engine.ExecutionThread.Join(5000));
            Assert.Equal(EngineStatusCode.Faulted, engine.Status);
            Assert.Equal(1, engine.Ticks);
        }
    }
}
