/*
 * Binds an Android agreement screen's two buttons to the view model's refuse and agree commands.
 * Binding finds both buttons, subscribes to view-model property changes, attaches click handlers
 * and then applies theming. Unbinding detaches the same handlers and disposes the buttons, so it
 * must follow a bind. Either click closes the activity, then runs its command only if that command
 * can execute.
 */
using System;
using System.ComponentModel;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Graphics;
using Android.Media;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using Google.Android.Material.Tabs;

namespace BooruNav.Droid.Binders
{
    class UserGeneratedContentAgreementViewModelBinder : SimpleViewModelBinder<UserGeneratedContentAgreementViewModel>
    {
        private Button btnNoIRefuse;
        private Button btnYesIAgree;

        /// <summary>
        /// Passes the two button fields, so it must run after DoBind has assigned them; earlier
        /// calls would pass null entries.
        /// </summary>
        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(activity, new int[] { 2131231087, 2131231077 }, null, null, null, null, null, null, null, new Button[] { btnNoIRefuse, btnYesIAgree }, false);
        }

        /// <summary>
        /// The array is empty, so the refresh loop in DoBind and the replay in DoEnforceUpdate
        /// process no properties.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new string[] { };

        private protected override void DoBind()
        {
            base.DoBind();

            //find views
            btnNoIRefuse = activity.FindViewById<Button>(Resource.Id.btnNoIRefuse);
            btnYesIAgree = activity.FindViewById<Button>(Resource.Id.btnYesIAgree);

            //register for property change
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            //Refresh all properties
            foreach (string property in listeningViewModelProperties)
                ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(property));

            //set events
            btnNoIRefuse.Click += BtnNoIRefuse_Click;
            btnYesIAgree.Click += BtnYesIAgree_Click;

            // Runs last because theming needs the buttons found above.
            OverrideTheme();
        }

        /// <summary>
        /// Finish is called before the command check, so the screen closes even when the command
        /// cannot execute.
        /// </summary>
        private void BtnNoIRefuse_Click(object sender, EventArgs e)
        {
            //close popup
            activity.Finish();

            //execute command
            if (viewModel.NoIRefuseCommand.CanExecute(null))
                viewModel.NoIRefuseCommand.Execute(null);
        }

        private void BtnYesIAgree_Click(object sender, EventArgs e)
        {
            //close popup
            activity.Finish();

            //execute command
            if (viewModel.YesIAgreeCommand.CanExecute(null))
                viewModel.YesIAgreeCommand.Execute(null);
        }

        private protected override void DoUnbind()
        {
            base.DoUnbind();

            //unset events
            btnNoIRefuse.Click -= BtnNoIRefuse_Click;
            btnYesIAgree.Click -= BtnYesIAgree_Click;

            //unregister for property change
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;

            //dispose
            GCHelper.DisposeAndSetNull(ref btnNoIRefuse);
            GCHelper.DisposeAndSetNull(ref btnYesIAgree);
        }

        private protected override void DoEnforceUpdate()
        {
            //do process with refresh of all viewmodel properties
            InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }

        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name is read but nothing acts on it, so property changes leave the buttons
            // unchanged.
            var property = e.PropertyName;
        }
    }
}
