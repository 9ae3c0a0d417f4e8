/*
 * Tracks the startup tasks shown on the splash screen and reports load progress, failure or
 * completion through events. Callers register each task with AddWatchedTask, which records it in a
 * static list shared by all instances and updates the loading text. It then queues a watcher that
 * awaits the task. If the task fails, its checkboxes, actions and error text are copied into the
 * bindable collections and LoadFailed is raised; otherwise the task is marked completed.
 * NotifyLoadCompleted finishes theme setup and sets the static completion flag, so a later
 * NotifyLoadStart reports completion right away instead of starting again.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using BooruNav.Models.Splash;
using BooruNav.Services;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;

namespace BooruNav.ViewModels {
	internal class SplashViewModel : ObservableViewModel {
		/// <summary>
		/// Holds one watched task's messages, recovery options and timing. It counts as completed
		/// once EndTime is set.
		/// </summary>
		private sealed class TaskInfo : ObservableObject, IDisposable {
			internal string Name { get; private set; } = string.Empty;
			internal string RunningMessage { get; private set; } = string.Empty;
			internal DateTime StartTime = DateTime.Now;

			internal bool IsCompleted {
				get {
					return EndTime.HasValue;
				}
			}

			internal bool IsFaulted {
				get {
					return !string.IsNullOrWhiteSpace(ErrorMessage);
				}
			}

			internal string?			ErrorMessage	{ get; set; }
			internal string?			ErrorDetails	{ get; set; }
			internal DateTime?			EndTime			{ get; set; }
			internal Task				Task			{ get; set; } = Task.CompletedTask;

			private IEnumerable<TaskCheckbox> taskCheckboxes = Array.Empty<TaskCheckbox>();
			internal IEnumerable<TaskCheckbox> TaskCheckboxes {
				get {
					return taskCheckboxes;
				}
				set {
					taskCheckboxes = value;
				}
			}

			private IEnumerable<TaskAction> taskActions = Array.Empty<TaskAction>();
			internal IEnumerable<TaskAction> TaskActions {
				get {
					return taskActions;
				}
				set {
					taskActions = value;
				}
			}

			internal TaskInfo() { }
			internal TaskInfo(string name, string runningMessage, string errorMessage, Task task, IEnumerable<TaskCheckbox>? taskCheckboxes = null, IEnumerable<TaskAction>? taskActions = null) {
				Name			 = name;
				RunningMessage	 = runningMessage;
				ErrorMessage	 = errorMessage;
				Task			 = task;
				// Null arguments keep the empty defaults, so both enumerations stay non-null.
				TaskCheckboxes	 = taskCheckboxes ?? TaskCheckboxes;
				TaskActions		 = taskActions ?? TaskActions;
			}

			/// <summary>
			/// The end time is set too, so a faulted task also counts as completed and stops
			/// driving the loading text.
			/// </summary>
			internal void MarkAsFaulted(string errorDetails) {
				ErrorDetails = errorDetails;
				EndTime = DateTime.Now;
			}

			internal void MarkAsCompleted() {
				EndTime = DateTime.Now;
			}

			public void Dispose() {
				Task = null!;
				GCHelper.DisposeAndSetNull(ref taskActions);
			}
		}

		/// <summary>
		/// Static, so tasks from every splash instance share one list and one order for the loading
		/// text.
		/// </summary>
		private static List<TaskInfo> RunningTasks = new List<TaskInfo>();
		internal static bool IsLoadCompleted { get; set; } = false;

		internal	event Action?				LoadStarted;
		internal	event Action?				LoadFailed;
		internal	event Action?				LoadCompleted;

		private string?							errorMessage;
		private string?							errorDetails;
		private string							loadingText = "Loading...";
		private ObservableCollection<TaskCheckbox>	taskCheckboxes  = new ObservableCollection<TaskCheckbox>();
		private ObservableCollection<TaskAction>	taskActions = new ObservableCollection<TaskAction>();

		public SplashViewModel() {
			Kind = "";
		}

		private protected override void Dispose(bool disposing) {
			if (disposed) {
				return;
			}

			LoadCompleted = null;
			LoadFailed = null;
			LoadStarted = null;
			PermissionsRequested = null;

			GCHelper.ClearAndSetNull(ref taskCheckboxes);
			GCHelper.DisposeAndSetNull(ref taskActions);

			base.Dispose(disposing);
		}

		internal void NotifyLoadStart() {
			// Once loading has finished, a caller gets LoadCompleted at once, and no reset or
			// LoadStarted happens.
			if (IsLoadCompleted) {
				LoadCompleted?.Invoke();
				return;
			}

			// Reset
			ErrorDetails	= null;
			ErrorMessage	= null;

			Marshaller.MarshalTask(() => LoadStarted?.Invoke());
		}

		internal bool		IsError			=> errorMessage != null;
		internal string?	ErrorMessage	{ get => errorMessage;	set { if (SetProperty(ref errorMessage, value)) { OnPropertyChanged(nameof(IsError)); } } }
		internal string?	ErrorDetails	{ get => errorDetails;	set => SetProperty(ref errorDetails, value); }

		internal string LoadingText {
			get => loadingText;
			set => SetProperty(ref loadingText, value);
		}

		internal ObservableCollection<TaskCheckbox> TaskCheckboxes {
			get => taskCheckboxes;
		}

		internal ObservableCollection<TaskAction> TaskActions {
			get => taskActions;
		}
		internal event Action<int>? PermissionsRequested;
		internal void PerformPermissionsRequest(int resumeAtStage) {
			// Invoked with a null-forgiving access, so a handler must be attached before any
			// permission request.
			PermissionsRequested!.Invoke(resumeAtStage);
		}

		/// <summary>
		/// Waits 100 ms before awaiting the given task; the stored TaskInfo holds this wrapper, not
		/// the task itself.
		/// </summary>
		internal async Task TaskDelayer(Task awaitableTask) {
			await Task.Delay(100).ConfigureAwait(false);
			await awaitableTask.ConfigureAwait(false);
		}

		internal void AddWatchedTask<T>(string name, string runningMessage, string errorMessage, T task,
					IEnumerable<TaskCheckbox>? taskCheckboxes = null, params TaskAction[] taskActions) where T : Task {
			TaskInfo info = new TaskInfo(name, runningMessage, errorMessage, TaskDelayer(task), taskCheckboxes, taskActions);
			lock (RunningTasks) {
				RunningTasks.Add(info);
			}

			UpdateDisplayedInfo();

			// The watcher runs as a queued pending operation under "init" and awaits the original
			// task, not the delayed wrapper.
			OperationsManager.AddQueuedPendingOperation("init", this, null!, async (sender, parameter) => {
				bool executionFailed = false;
				Exception? executionException = null;
				try {
					await task;
					// A failure is recorded either from an exception thrown by the await or from
					// the task reporting a fault afterwards.
					executionFailed = task.IsFaulted;
				} catch (Exception ex) {
					executionException = ex;
					executionFailed = true;
				}

				if (executionFailed) {
					// Prefers the task's own exception message and falls back to the caught
					// exception.
					MarkTaskAsFaulted(info, task.Exception?.Message ?? executionException!.Message);

					// The bindable collections are replaced with this task's options, so only the
					// latest failure's choices are shown.
					TaskCheckboxes.Clear();
					foreach (var checkbox in info.TaskCheckboxes) {
						TaskCheckboxes.Add(checkbox);
					}

					TaskActions.Clear();
					foreach (var action in info.TaskActions) {
						TaskActions.Add(action);
					}

					ErrorMessage = info.ErrorMessage;
					// An empty exception message is replaced with a prompt to choose one of the
					// offered options.
					if (string.IsNullOrEmpty(executionException!.Message)) {
						ErrorDetails = "Please select an option.";
					} else {
						ErrorDetails = executionException!.Message;
					}

					Marshaller.MarshalTask(() => LoadFailed?.Invoke());
				} else {
					MarkTaskAsCompleted(info);
				}
			});
		}

		private void MarkTaskAsCompleted(TaskInfo info) {
			info.MarkAsCompleted();
			UpdateDisplayedInfo();
		}

		private void MarkTaskAsFaulted(TaskInfo info, string? errorDetails) {
			info.MarkAsFaulted(errorDetails!);
			UpdateDisplayedInfo();
		}

		private void UpdateDisplayedInfo() {
			string loadingMessage = string.Empty;
			// Scans in registration order and shows the first unfinished task's message. For
			// example, with A finished and B running, B's message is shown.
			foreach (TaskInfo task in RunningTasks) {
				if (!task.IsCompleted) {
					loadingMessage = task.RunningMessage;
					break;
				}
			}

			// When every task is finished, the previous text is kept rather than cleared.
			if (loadingMessage != string.Empty) {
				LoadingText = loadingMessage;
			}
		}

		internal void NotifyLoadCompleted() {
			// Start-up notification and theme setup run on the calling thread before the flag and
			// the event are marshalled.
			DalbeNia.Emvvm.State.NotifyStartComplete();
			ThemeManager.Initialize();
			ThemeManager.PostInitialize();

			// Notify VM
			Marshaller.MarshalTask(delegate {
				// Setting the flag inside the marshalled delegate keeps it in step with raising
				// LoadCompleted.
				IsLoadCompleted = true;
				LoadCompleted?.Invoke();
			});
		}
	}
}
