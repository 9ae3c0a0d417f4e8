/*
 * Backs the screen for reporting a post as inappropriate. Activate must be called with a
 * navigation context and device id before binding. It captures the selected image item, clears the
 * reason and creates the command that SubmitReportCommand returns. When that command runs, it
 * builds a report from the item's post id, the device id, the chosen reason and a JSON copy of the
 * item. It posts the report to the API and writes a successful response stream to a private file.
 * The post runs as a fire-and-forget task, so Execute returns before the request finishes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Models.ApiServices;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Services;
using DalbeNia.Helpers;
using static DalbeNia.Services.Web;
using DalbeNia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Android.App;
using Android.Views;

namespace BooruNav.ViewModels {
	public class InappropriateContentReportViewModel : ObservableViewModel {
		NavigationContext? _navigationContext;

		private ImageDataItem? imageDataItem;
		private string? reason;
		private string? deviceId;
		private bool awaitingForOtherReasonInput;
		private SubmitReportCommandDefinition? submitReportCommand;

		/// <summary>
		/// Written under the short key "si" when this view model is serialized with
		/// Newtonsoft.Json.
		/// </summary>
		[JsonProperty("si")]
		internal int SelectedIndex { get; set; }

		public InappropriateContentReportViewModel() {
			Kind = "icr";
		}
		private protected override void Dispose(bool disposing) {
			if (disposed) {
				return;
			}

			// The item reference is dropped on every dispose path, but the navigation context is
			// disposed only from Dispose(true), not from the finalizer.
			imageDataItem = null;

			GCHelper.DisposeAndSetNull(ref submitReportCommand);
			if (disposing) GCHelper.DisposeAndSetNull(ref _navigationContext);
			base.Dispose(disposing);
		}

		~InappropriateContentReportViewModel() {
			// Call Dispose(false) to make sure NET Framework gets to clean stuff too
			Dispose(false);
		}

		public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null) {
			// Always throws: this screen needs the selected item and device id that only the
			// internal overload supplies.
			throw new NotSupportedException("This view model does not accept parameterless navigation.");
		}

		internal bool Activate<T>(NavigationContext navigationContext, string deviceId, Func<T, bool> onSuccess, Action? onFailure = null) where T : ObservableViewModel {
			_navigationContext = navigationContext;
			SelectedIndex = SelectedIndex < 0 ? 0 : navigationContext.ContextItems?.IndexOf(navigationContext.SelectedItem as ImageDataItem) ?? 0;
			ImageDataItem = navigationContext.SelectedItem as ImageDataItem;
			// Clearing the reason leaves the submit command unable to run until a new reason is
			// set.
			Reason = null;
			DeviceId = deviceId;

			submitReportCommand = new SubmitReportCommandDefinition(this);

			return base.Activate(onSuccess, onFailure);
		}

		public ImageDataItem?	ImageDataItem {
			get => imageDataItem;
			set {
				// PostId is derived from the item, so its binding is refreshed only when
				// SetProperty reports that the item reference actually changed.
				if (SetProperty(ref imageDataItem, value)) {
					OnPropertyChanged(nameof(PostId));
				}
			}
		}
		public string?			Reason		{ get => reason;	set => SetProperty(ref reason,		value); }
		public string?			DeviceId		{ get => deviceId;	set => SetProperty(ref deviceId,	value); }
		public bool				AwaitingForOtherReasonInput	{ get => awaitingForOtherReasonInput;	set => SetProperty(ref awaitingForOtherReasonInput,	value); }

		public long				PostId => ImageDataItem == null ? 0 : ImageDataItem.PostId;

		public ICommand					SubmitReportCommand			=> submitReportCommand!;

		private class SubmitReportCommandDefinition : Command<InappropriateContentReportViewModel> {
			public SubmitReportCommandDefinition(InappropriateContentReportViewModel forViewModel) : base(forViewModel) {
			}

			protected override bool CanExecute() {
				// A null, empty or whitespace-only reason disables submission before the base
				// checks run.
				if (string.IsNullOrWhiteSpace(viewModel.Reason)) {
					return false;
				}

				return base.CanExecute();
			}

			protected override void Execute() {
				Task<DisposableResponseStream> task;

				{
					// The post id is read through a null-forgiving access, so Execute relies on
					// Activate having set an item.
					InappropriateContentReport report = new InappropriateContentReport {
						PostId = viewModel.ImageDataItem!.PostId,
						DeviceId = viewModel.DeviceId,
						Reason = viewModel.Reason,
						Json = JsonConvert.SerializeObject(viewModel.ImageDataItem),
					};

					task = PostItemToURL(new Uri(State.AppInfo.ApiUrl + "/booru-nav/inappropriate-content-report"), report, true);
				}

				// The continuation handles only success: a faulted or cancelled post is ignored,
				// and the response stream is disposed once it has been written out.
				task.ContinueWith(async (previousTask) => {
					if (previousTask.IsCompletedSuccessfully) {
						using (DisposableResponseStream result = previousTask.Result) {
							await DalbeNia.Services.FileManager.CreateFileAsyncSafe(AppFolder.Private, "TagCache/", result.Stream);
						}
					}
				});
			}
		}
	}
}
