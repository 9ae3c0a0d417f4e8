using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Lists downloads and exposes cancel and retry. It is usable only between Activate and
    /// Deactivate, which hold a reference on the navigation engine and register an interest test.
    /// </summary>
    [global::Android.Runtime.Register("boorunav.ViewModels.DownloadsViewModel")]
    public class DownloadsViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;

        private CancelAllDownloadsWithErrorCommandDefinition cancelAllDownloadsWithErrorCommand = null;
        private CancelDownloadCommandDefinition cancelDownloadCommand = null;
        private RetryDownloadCommandDefinition retryDownloadCommand = null;

        private ObservableCollection<DownloadInfo> items;

        internal NavigationContext NavigationContext => _navigationContext;

        /// <summary>
        /// Throws while no context is set, so Deactivate must follow a successful Activate.
        /// </summary>
        private Services.NavigationEngine _navigationEngine => _navigationContext.Engine;

        public DownloadsViewModel()
            : base()
        {
            Kind = "d";
        }

        /// <summary>
        /// Provides a mechanism for correctly disposing this.
        /// </summary>
        /// <param name="disposing">true if disposing</param>
        private protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            this.items = null;

            GCHelper.DisposeAndSetNull(ref this.cancelAllDownloadsWithErrorCommand);
            GCHelper.DisposeAndSetNull(ref this.cancelDownloadCommand);
            GCHelper.DisposeAndSetNull(ref this.retryDownloadCommand);
            // Also disposes the navigation context handed in at activation.
            GCHelper.DisposeAndSetNull(ref this._navigationContext);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DownloadsViewModel" /> class.
        /// </summary>
        ~DownloadsViewModel()
        {
            Dispose(false);
        }

        public ICommand CancelAllDownloadsWithErrorCommand => this.cancelAllDownloadsWithErrorCommand;

        public ICommand CancelDownloadCommand => this.cancelDownloadCommand;

        public ICommand RetryDownloadCommand => this.retryDownloadCommand;

        /// <summary>
        /// Empty until activation sets items. After that it reads the live download list directly,
        /// so replacing Items does not change what it reports.
        /// </summary>
        internal IEnumerable<BasicImageData> HasInterestIn()
        {
            if (Items == null)
            {
                return Enumerable.Empty<BasicImageData>();
            }

            return DownloadManager.DownloadsSummary.Downloads.Select(di => di.ImageDataItem.Thumbnail);
        }

        /// <summary>
        /// Activates the view model only with the required parameters using a default navigation mechanism
        /// </summary>
        /// <typeparam name="T">The type of view model to navigate to</typeparam>
        /// <param name="activationSuccessful">Code to execute if activation and pre-and-post checks are successful</param>
        /// <param name="activationFailed">Code to execute if activation or pre-and-post checks fail</param>
        /// <returns>true if activation is successful</returns>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
        {
            // Needs a navigation context, so only the internal overload can activate.
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }

        /// <summary>
        /// Activates the view model only with the required parameters using a default navigation mechanism
        /// </summary>
        /// <typeparam name="T">The type of view model to navigate to</typeparam>
        /// <param name="navigationContext">The navigation context</param>
        /// <param name="onSuccess">The navigation action triggered after activation</param>
        /// <param name="onFailure">Code to execute if activation fails</param>
        /// <returns>true if activation is successful</returns>
        internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action onFailure = null)
            where T : ObservableViewModel
        {
            _navigationContext = navigationContext;
            // Paired with NotifyAsDereferenced in Deactivate.
            _navigationEngine.NotifyAsReferenced();

            // Assigned to the field directly, so no change notice is raised here.
            items = DownloadManager.DownloadsSummary.Downloads;
            // Deactivate removes the test with the same method group on the same instance, which
            // compares equal as a delegate.
            _navigationEngine.InterestManager.AddInterestTest(this.HasInterestIn);
            _navigationEngine.InterestManager.UpdateEnabledBasedOnInterests(
                items.Select(di => di.ImageDataItem.Thumbnail));

            // The command properties stay null until this point.
            this.cancelAllDownloadsWithErrorCommand = new CancelAllDownloadsWithErrorCommandDefinition(this);
            this.cancelDownloadCommand = new CancelDownloadCommandDefinition(this);
            this.retryDownloadCommand = new RetryDownloadCommandDefinition(this);

            return base.Activate(onSuccess, onFailure);
        }

        public override void Deactivate()
        {
            _navigationEngine.NotifyAsDereferenced();
            _navigationEngine.InterestManager.RemoveInterestTest(this.HasInterestIn);
            base.Deactivate();
        }

        internal ObservableCollection<DownloadInfo> Items
        {
            get => items;
            set => SetProperty(ref items, value);
        }

        private class CancelDownloadCommandDefinition : Command<DownloadsViewModel, DownloadInfo>
        {
            public CancelDownloadCommandDefinition(DownloadsViewModel forViewModel)
                : base(forViewModel)
            {
            }

            /// <summary>
            /// Checks if the command can execute
            /// </summary>
            /// <returns>true if it can execute</returns>
            protected override bool CanExecute()
            {
                // Relies on a non-null DownloadInfo parameter.
                return parameter.CanCancel && base.CanExecute();
            }

            /// <summary>
            /// Code for executing the command
            /// </summary>
            protected override void Execute()
            {
                parameter.CancelDownload();
            }
        }

        private class RetryDownloadCommandDefinition : Command<DownloadsViewModel, DownloadInfo>
        {
            public RetryDownloadCommandDefinition(DownloadsViewModel forViewModel)
                : base(forViewModel)
            {
            }

            /// <summary>
            /// Checks if the command can execute
            /// </summary>
            /// <returns>true if it can execute</returns>
            protected override bool CanExecute()
            {
                // Relies on a non-null DownloadInfo parameter.
                return parameter.CanRetry && base.CanExecute();
            }

            /// <summary>
            /// Code for executing the command
            /// </summary>
            protected override void Execute()
            {
                // Retry hands the item back to DownloadManager as pending rather than acting on
                // the item itself.
                DownloadManager.MarkDownloadAsPending(this.parameter);
            }
        }

        private class CancelAllDownloadsWithErrorCommandDefinition : Command<DownloadsViewModel>
        {
            public CancelAllDownloadsWithErrorCommandDefinition(DownloadsViewModel forViewModel)
                : base(forViewModel)
            {
            }

            /// <summary>
            /// Code for executing the command
            /// </summary>
            protected override void Execute()
            {
                foreach (DownloadInfo download in DownloadManager.DownloadsSummary.Downloads)
                {
                    download.CancelDownload();
                }
            }
        }
    }
}
