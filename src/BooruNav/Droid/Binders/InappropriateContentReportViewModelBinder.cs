/*
 * Binds the report screen to an InappropriateContentReportViewModel. DoBind looks up the
 * thumbnail, the reason radio group, the free-text field and the submit button, replays the
 * watched view-model properties so the thumbnail shows at once, and then wires the widgets.
 * Picking a preset radio button copies its label into Reason, picking any other option clears
 * Reason and the text field, and typing copies the text into Reason. Submitting runs the view
 * model's command and leaves the screen if it succeeds. DoUnbind detaches the handlers and
 * releases every view that DoBind found.
 */
using Android.Content;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using BooruNav.Droid.Views;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Services;
using DalbeNia.Helpers;
using System;
using System.ComponentModel;
using Xamarin.Essentials;

namespace BooruNav.Droid.Binders
{
    class InappropriateContentReportViewModelBinder : SimpleViewModelBinder<InappropriateContentReportViewModel>
    {
        private ThreadSafeImageView ivThumbnail;
        private EditText etOther;
        private RadioGroup rgReason;
        private RadioButton rbViolence, rbDrugs, rbExplicit, rbOther;
        private Button btnSubmitReport;



        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(activity, null, null, null, null, null, null, null, null, new Button[]
            {
                btnSubmitReport
            });
        }

        private protected override void DoBind()
        {
            ivThumbnail = activity.FindViewById<ThreadSafeImageView>(Resource.Id.ivThumbnail);
            rgReason = activity.FindViewById<RadioGroup>(Resource.Id.rgReason);
            rbViolence = activity.FindViewById<RadioButton>(Resource.Id.rbViolence);
            rbDrugs = activity.FindViewById<RadioButton>(Resource.Id.rbDrugs);
            rbExplicit = activity.FindViewById<RadioButton>(Resource.Id.rbExplicit);
            rbOther = activity.FindViewById<RadioButton>(Resource.Id.rbOther);
            etOther = activity.FindViewById<EditText>(Resource.Id.etOther);
            btnSubmitReport = activity.FindViewById<Button>(Resource.Id.btnSubmitReport);

            // Subscribing here lets later view-model changes reach the handler, and the loop below
            // pushes the current values once, so a thumbnail that was set before binding is shown
            // right away.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            foreach (string property in listeningViewModelProperties)
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(property));

            // This button is checked before CheckedChange is attached, so the start-up selection
            // does not run RgReason_CheckedChange and Reason keeps its view-model value.
            rbOther.Checked = true;

            rgReason.CheckedChange += RgReason_CheckedChange;
            etOther.TextChanged += EtOther_TextChanged;
            btnSubmitReport.Click += BtnSubmitReport_Click;

            OverrideTheme();
        }

        private void RgReason_CheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            // Each preset button's displayed label becomes the Reason string; for example, ticking
            // rbDrugs stores rbDrugs.Text. Any other id, rbOther included, clears both Reason and
            // the text box, so a new reason has to be typed.
            switch (e.CheckedId)
            {
                case Resource.Id.rbViolence: viewModel.Reason = rbViolence.Text; break;
                case Resource.Id.rbDrugs: viewModel.Reason = rbDrugs.Text; break;
                case Resource.Id.rbExplicit: viewModel.Reason = rbExplicit.Text; break;
                default: viewModel.Reason = ""; etOther.Text = ""; break;
            }
        }

        /// <summary>
        /// This runs on every edit, whichever button is checked, so text typed into etOther
        /// replaces any preset label already in Reason.
        /// </summary>
        private void EtOther_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            viewModel.Reason = etOther.Text;
        }

        private void BtnSubmitReport_Click(object sender, EventArgs e)
        {
            // CanExecute picks the outcome: on success a toast confirms the report and
            // OnBackPressed leaves the screen; otherwise a toast asks for a reason and the user
            // stays on the screen.
            if(viewModel.SubmitReportCommand.CanExecute(null))
            {
                viewModel.SubmitReportCommand.Execute(null);
                Android.Widget.Toast.MakeText(activity, "Report has been successfully submitted!", Android.Widget.ToastLength.Short).Show();
                activity.OnBackPressed();
            }
            else
                Android.Widget.Toast.MakeText(activity, "Please fill the reason for the report!", Android.Widget.ToastLength.Short).Show();
        }

        private protected override void DoUnbind()
        {
            // The handlers are detached before the views are released, because each handler reads
            // these fields.
            rgReason.CheckedChange -= RgReason_CheckedChange;
            etOther.TextChanged -= EtOther_TextChanged;
            btnSubmitReport.Click -= BtnSubmitReport_Click;

            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            GCHelper.DisposeAndSetNull(ref ivThumbnail);
            GCHelper.DisposeAndSetNull(ref rgReason);
            GCHelper.DisposeAndSetNull(ref rbViolence);
            GCHelper.DisposeAndSetNull(ref rbDrugs);
            GCHelper.DisposeAndSetNull(ref rbExplicit);
            GCHelper.DisposeAndSetNull(ref rbOther);
            GCHelper.DisposeAndSetNull(ref etOther);
            GCHelper.DisposeAndSetNull(ref btnSubmitReport);
        }

        private protected override void DoEnforceUpdate()
        {
            InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }

        /// <summary>
        /// These property names are replayed on bind and on DoEnforceUpdate;
        /// ViewModel_PropertyChanged acts only on ImageDataItem.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new string[]
        {
            nameof(InappropriateContentReportViewModel.ImageDataItem),
            nameof(InappropriateContentReportViewModel.Reason),
        };

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(viewModel.ImageDataItem):
                    // The bitmap is set only when one exists, and the view is hidden only when
                    // there is no item at all. An item without a thumbnail therefore keeps the
                    // view visible, showing whatever image it already held.
                    if (viewModel.ImageDataItem?.Thumbnail?.Bitmap != null)
                        ivThumbnail.SetImageBitmap(viewModel.ImageDataItem.Thumbnail.Bitmap);
                    ivThumbnail.Visibility = viewModel.ImageDataItem != null ? ViewStates.Visible : ViewStates.Gone;
                    break;
            }
        }
    }
}
