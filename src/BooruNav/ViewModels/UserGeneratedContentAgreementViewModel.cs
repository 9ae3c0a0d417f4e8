/*
 * Backs the user-generated content agreement prompt and applies the user's choice to the current
 * settings. Activate stores the navigation context and replaces both commands, disposing the
 * previous ones, so each activation binds fresh refuse and agree callbacks. Refusing switches the
 * settings to a default booru source, queues a settings save and chains a fast API switch.
 * Agreeing records the signature and its time in the cloud settings. Both commands finish by
 * invoking the callback passed to Activate.
 */
using System;
using System.Windows.Input;
using DalbeNia.Booru.Models.ApiServices;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using static DalbeNia.Services.Web;
using DalbeNia.Services;
using DalbeNia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Serialization;
using DalbeNia.Emvvm;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.Models.Settings;
using DalbeNia.Booru.Models;

namespace BooruNav.ViewModels {
    public class UserGeneratedContentAgreementViewModel : ObservableViewModel {
		NavigationContext?							_navigationContext;
		private NoIRefuseCommandDefinition?			noIRefuseCommand;
		private YesIAgreeCommandDefinition?			yesIAgreeCommand;

        public UserGeneratedContentAgreementViewModel() {
			Kind = "";
        }

		/// <summary>
		/// Both shortcuts use a null-forgiving access, so they are valid only after Activate has
		/// stored a context.
		/// </summary>
		private NavigationEngine _navigationEngine => _navigationContext!.Engine;
		private SettingsSet _settingsSet => _navigationContext!.SettingsSet;

        private protected override void Dispose(bool disposing) {
			if (disposed) {
				return;
			}

			// Commands and context are released only on an explicit Dispose, not from the
			// finalizer.
			if (disposing) {
				GCHelper.DisposeAndSetNull(ref noIRefuseCommand);
				GCHelper.DisposeAndSetNull(ref yesIAgreeCommand);
				GCHelper.DisposeAndSetNull(ref _navigationContext);
			}

			base.Dispose(disposing);
		}

        ~UserGeneratedContentAgreementViewModel() {
			Dispose(false);
		}
		public ICommand	NoIRefuseCommand	=> noIRefuseCommand!;
		public ICommand	YesIAgreeCommand	=> yesIAgreeCommand!;

		/// <summary>
		/// Always throws; callers must use the overload that supplies a navigation context and
		/// callbacks.
		/// </summary>
		public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null) {
			throw new NotSupportedException("This view model does not accept parameterless navigation.");
		}

		internal bool Activate<T>(NavigationContext navigationContext, Action onRefuse, Action onAgree, Func<T, bool> onSuccess) where T : ObservableViewModel {
			_navigationContext = navigationContext;

			// Dispose old commands
			noIRefuseCommand?.Dispose();
			yesIAgreeCommand?.Dispose();

			// Initialize new commands
			noIRefuseCommand = new NoIRefuseCommandDefinition(this, onRefuse);
			yesIAgreeCommand = new YesIAgreeCommandDefinition(this, onAgree);

			return base.Activate(onSuccess);
		}

		private class NoIRefuseCommandDefinition : Command<UserGeneratedContentAgreementViewModel>, IDisposable {
			private Action action;

			public NoIRefuseCommandDefinition(UserGeneratedContentAgreementViewModel forViewModel, Action action) : base(forViewModel) {
				this.action = action;
			}

			public void Dispose() {
				action = null!;
			}

			protected override void Execute() {
				// The default source is added and selected immediately while the save is queued
				// for later, so the in-memory settings change before they are persisted.
				SettingsManager.AddAndSelectDefaultSafebooru(viewModel._settingsSet);
				OperationsManager.AddQueuedPendingOperation(this, null!, async (sender, parameter) => {
					await SettingsManager.SaveSettings(viewModel._settingsSet);
				});
				// The API switch is chained onto this context's navigation engine before the
				// refuse callback runs.
				State.ApplicationEngine.ChainPerformFastBooruAPISwitching(viewModel._navigationEngine);
                // Dispose nulls the callback, so a disposed command skips it.
                action?.Invoke();
			}
		}

		private class YesIAgreeCommandDefinition : Command<UserGeneratedContentAgreementViewModel>, IDisposable {
			private Action action;

			public YesIAgreeCommandDefinition(UserGeneratedContentAgreementViewModel forViewModel, Action action) : base(forViewModel) {
				this.action = action;
			}

			public void Dispose() {
				action = null!;
			}

			protected override void Execute() {
				// Only the in-memory cloud settings change here; this command does not save them.
				viewModel._settingsSet.CloudSettings.UCGAgreementHasBeenSigned = true;
				viewModel._settingsSet.CloudSettings.UCGAgreementSignedOn = DateTime.Now;
				action?.Invoke();
			}
		}
    }
}
