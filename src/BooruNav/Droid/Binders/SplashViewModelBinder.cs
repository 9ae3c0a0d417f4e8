/*
 * Drives the startup splash screen from a SplashViewModel. It chooses between a loading panel, a
 * one-button error panel and a two-button prompt panel, animates the splash icon as loading starts
 * or fails, and hands off to the main screen when loading completes. DoBind looks up the views,
 * draws the current state by replaying the listened property names, then subscribes to view-model
 * and State.SplashViewModel events; DoUnbind reverses this. On completion it either restores saved
 * application state or activates a fresh MainViewModel, then removes and nulls the splash view
 * model, after which property updates are ignored. A permission request stores a resume stage that
 * NotifyPermissionsUpdated later passes to State.AsyncInitialize.
 */
using Android.Animation;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace BooruNav.Droid.Binders
{
    class SplashViewModelBinder : SimpleViewModelBinder<SplashViewModel>
    {
        #region Private Fields

        /// <summary>
        /// Property names replayed on bind and on enforced update; each of them re-runs the whole
        /// panel and checkbox rendering, so TaskCheckboxes needs no entry of its own.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new[] { nameof(SplashViewModel.ErrorMessage), nameof(SplashViewModel.ErrorDetails), nameof(SplashViewModel.LoadingText), nameof(SplashViewModel.TaskActions) };

        #endregion Private Fields

        #region Private Properties

        private ImageView ivSplashIcon;

        private LinearLayout llLoading;
        private TextView tvLoadingText;

        private LinearLayout llError;
        private TextView tvErrorMessage;
        private TextView tvErrorDetails;
        private Button btnErrorAction1;

        private LinearLayout llPrompt;
        private TextView tvPromptMessage;
        private TextView tvPromptDetails;
        private LinearLayout llPromptOptions;
        private CheckBox cbPromptOption1;
        private Button btnPromptAction1;
        private Button btnPromptAction2;

        /// <summary>
        /// Wraps the base viewModel field so RemoveSplashFromStack can clear it; once it is null,
        /// DoViewModel_PropertyChanged returns early and the click handlers do nothing.
        /// </summary>
        private SplashViewModel ViewModel
        {
            set
            {
                viewModel = value;
            }
            get
            {
                return viewModel;
            }
        }

        #endregion Private Properties

        #region Protected Methods

        private protected override void DoBind()
        {
            ivSplashIcon = activity.FindViewById<ImageView>(Resource.Id.iv_splash_icon);

            llLoading = activity.FindViewById<LinearLayout>(Resource.Id.ll_loading);
            tvLoadingText = activity.FindViewById<TextView>(Resource.Id.tv_loading_text);

            llError = activity.FindViewById<LinearLayout>(Resource.Id.ll_error);
            tvErrorMessage = activity.FindViewById<TextView>(Resource.Id.tv_error_message);
            tvErrorDetails = activity.FindViewById<TextView>(Resource.Id.tv_error_details);
            btnErrorAction1 = activity.FindViewById<Button>(Resource.Id.btn_error_action_1);

            llPrompt = activity.FindViewById<LinearLayout>(Resource.Id.ll_prompt);
            tvPromptMessage = activity.FindViewById<TextView>(Resource.Id.tv_prompt_message);
            tvPromptDetails = activity.FindViewById<TextView>(Resource.Id.tv_prompt_details);
            llPromptOptions = activity.FindViewById<LinearLayout>(Resource.Id.ll_prompt_options);
            cbPromptOption1 = activity.FindViewById<CheckBox>(Resource.Id.cb_prompt_option_1);
            btnPromptAction1 = activity.FindViewById<Button>(Resource.Id.btn_prompt_action_1);
            btnPromptAction2 = activity.FindViewById<Button>(Resource.Id.btn_prompt_action_2);

            // Force update items.
            foreach (var eachProperty in listeningViewModelProperties)
            {
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(eachProperty));
            }
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            cbPromptOption1.CheckedChange += CbPromptOption1_CheckedChange;
            btnErrorAction1.Click += BtnErrorAction1_Click;
            btnPromptAction1.Click += BtnPromptAction1_Click;
            btnPromptAction2.Click += BtnPromptAction2_Click;

            // These events come from State.SplashViewModel, not from the bound viewModel field, so
            // DoUnbind can still detach them after ViewModel has been nulled.
            State.SplashViewModel.LoadStarted += SplashViewModel_LoadStarted;
            State.SplashViewModel.LoadCompleted += SplashViewModel_LoadCompleted;
            State.SplashViewModel.LoadFailed += SplashViewModel_LoadFailed;

            State.SplashViewModel.PermissionsRequested += SplashViewModel_PermissionsRequested;
        }

        private void CbPromptOption1_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Only the first checkbox is mirrored, matching the single checkbox in the layout.
            viewModel?.TaskCheckboxes?.ElementAt(0)?.SetChecked(e.IsChecked);
        }

        private void BtnErrorAction1_Click(object sender, EventArgs e)
        {
            // Each button forwards to the task action at its position and passes the current
            // checkbox list to it.
            viewModel?.TaskActions?.ElementAt(0)?.Clicked(viewModel?.TaskCheckboxes);
        }

        /// <summary>
        /// Prompt action 1 and the error button both map to TaskActions[0]; only one of their
        /// panels is shown at a time.
        /// </summary>
        private void BtnPromptAction1_Click(object sender, EventArgs e)
        {
            viewModel?.TaskActions?.ElementAt(0)?.Clicked(viewModel?.TaskCheckboxes);
        }

        private void BtnPromptAction2_Click(object sender, EventArgs e)
        {
            // The second button maps to TaskActions[1], which the renderer shows only in the
            // two-action prompt layout.
            viewModel?.TaskActions?.ElementAt(1)?.Clicked(viewModel?.TaskCheckboxes);
        }

        private protected override void DoUnbind()
        {
            base.DoUnbind();

            State.SplashViewModel.LoadStarted -= SplashViewModel_LoadStarted;
            State.SplashViewModel.LoadCompleted -= SplashViewModel_LoadCompleted;
            State.SplashViewModel.LoadFailed -= SplashViewModel_LoadFailed;

            State.SplashViewModel.PermissionsRequested -= SplashViewModel_PermissionsRequested;

            if (cbPromptOption1 != null)
            {
                cbPromptOption1.CheckedChange -= CbPromptOption1_CheckedChange;
            }
            if (btnErrorAction1 != null)
            {
                btnErrorAction1.Click -= BtnErrorAction1_Click;
            }
            if (btnPromptAction1 != null)
            {
                btnPromptAction1.Click -= BtnPromptAction1_Click;
            }
            if (btnPromptAction1 != null)
            {
                btnPromptAction2.Click -= BtnPromptAction2_Click;
            }

            // Skipped when RemoveSplashFromStack has already cleared viewModel.
            if (viewModel != null)
            {
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            // The views are disposed and nulled last, after the handlers that reference them.
            GCHelper.DisposeAndSetNull(ref ivSplashIcon);
            GCHelper.DisposeAndSetNull(ref llLoading);
            GCHelper.DisposeAndSetNull(ref tvLoadingText);
            GCHelper.DisposeAndSetNull(ref llError);
            GCHelper.DisposeAndSetNull(ref tvErrorMessage);
            GCHelper.DisposeAndSetNull(ref tvErrorDetails);
            GCHelper.DisposeAndSetNull(ref btnErrorAction1);
            GCHelper.DisposeAndSetNull(ref llPrompt);
            GCHelper.DisposeAndSetNull(ref tvPromptMessage);
            GCHelper.DisposeAndSetNull(ref tvPromptDetails);
            GCHelper.DisposeAndSetNull(ref llPromptOptions);
            GCHelper.DisposeAndSetNull(ref cbPromptOption1);
            GCHelper.DisposeAndSetNull(ref btnPromptAction1);
            GCHelper.DisposeAndSetNull(ref btnPromptAction2);
        }

        private protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            // Re-runs the same rendering for each listened property name through the base
            // InvokeUpdate helper.
            InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
        }

        #endregion Protected Methods

        #region View Model Event callbacks

        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Disallow all if view model is null (Destroyed).
            if (viewModel == null) return;

            switch (e.PropertyName)
            {
                case nameof(SplashViewModel.ErrorMessage):
                case nameof(SplashViewModel.ErrorDetails):
                case nameof(SplashViewModel.LoadingText):
                case nameof(SplashViewModel.TaskCheckboxes):
                case nameof(SplashViewModel.TaskActions):
                    // In the error state the number of TaskActions picks the panel: 0 shows the
                    // loading text, 1 the error panel with one button, 2 the prompt with two
                    // buttons; any other count leaves visibility and texts untouched.
                    if (viewModel.IsError)
                    {
                        switch (viewModel.TaskActions.Count)
                        {
                            case 0:
                                // Visibility is switched only when the target panel isn't already
                                // shown, so repeated notifications just refresh the texts.
                                if (llLoading.Visibility != Android.Views.ViewStates.Visible)
                                {
                                    llLoading.Visibility = Android.Views.ViewStates.Visible;
                                    llError.Visibility = Android.Views.ViewStates.Gone;
                                    llPrompt.Visibility = Android.Views.ViewStates.Gone;
                                }
                                tvLoadingText.Text = viewModel.LoadingText;
                                break;

                            case 1:
                                if (llError.Visibility != Android.Views.ViewStates.Visible)
                                {
                                    llLoading.Visibility = Android.Views.ViewStates.Gone;
                                    llError.Visibility = Android.Views.ViewStates.Visible;
                                    llPrompt.Visibility = Android.Views.ViewStates.Gone;
                                }
                                tvErrorMessage.Text = viewModel.ErrorMessage;
                                tvErrorDetails.Text = viewModel.ErrorDetails;
                                // Button labels are read from TaskActions by index, and the count
                                // matched above bounds the indices used.
                                btnErrorAction1.Text = viewModel.TaskActions[0].Label;
                                break;

                            case 2:
                                if (llPrompt.Visibility != Android.Views.ViewStates.Visible)
                                {
                                    llLoading.Visibility = Android.Views.ViewStates.Gone;
                                    llError.Visibility = Android.Views.ViewStates.Gone;
                                    llPrompt.Visibility = Android.Views.ViewStates.Visible;
                                }
                                tvPromptMessage.Text = viewModel.ErrorMessage;
                                tvPromptDetails.Text = viewModel.ErrorDetails;
                                btnPromptAction1.Text = viewModel.TaskActions[0].Label;
                                btnPromptAction2.Text = viewModel.TaskActions[1].Label;
                                break;
                        }

                        // The checkbox row is handled apart from the panel choice: 0 hides the
                        // options row, and 1 shows the single checkbox with its label and checked
                        // state; larger counts change nothing.
                        switch (viewModel.TaskCheckboxes.Count)
                        {
                            case 0:
                                if (llPromptOptions.Visibility == Android.Views.ViewStates.Visible)
                                {
                                    llPromptOptions.Visibility = Android.Views.ViewStates.Gone;
                                }
                                // This return leaves the method at once; the outer break is
                                // reached only for other checkbox counts.
                                return;

                            case 1:
                                if (llPromptOptions.Visibility != Android.Views.ViewStates.Visible)
                                {
                                    llPromptOptions.Visibility = Android.Views.ViewStates.Visible;
                                }
                                cbPromptOption1.Text = viewModel.TaskCheckboxes[0].Label;
                                // Setting Checked to a different value raises CheckedChange, which
                                // writes the same value back through
                                // CbPromptOption1_CheckedChange.
                                cbPromptOption1.Checked = viewModel.TaskCheckboxes[0].Checked;
                                return;
                        }
                    }
                    else
                    {
                        // Outside the error state the loading panel is shown and the prompt
                        // options are hidden with the other panels, but only when switching into
                        // loading.
                        if (llLoading.Visibility != Android.Views.ViewStates.Visible)
                        {
                            llLoading.Visibility = Android.Views.ViewStates.Visible;
                            llError.Visibility = Android.Views.ViewStates.Gone;
                            llPrompt.Visibility = Android.Views.ViewStates.Gone;
                            llPromptOptions.Visibility = Android.Views.ViewStates.Gone;
                        }
                        tvLoadingText.Text = viewModel.LoadingText;
                    }
                    break;

                default:
                    break;
            }
        }

        private void SplashViewModel_LoadStarted()
        {
            // Waits 300 ms, then over 500 ms decelerates the icon to 2.7x scale and moves it up 16
            // dp, converted to pixels for this activity's density.
            ivSplashIcon.Animate()
                .SetStartDelay(300)
                .ScaleX(2.7f)
                .ScaleY(2.7f)
                .SetInterpolator(new DecelerateInterpolator())
                .TranslationYBy(ComplexUnitTypeHelper.DpToPx(activity, -16))
                .SetDuration(500);
        }

        private void SplashViewModel_LoadFailed()
        {
            // Mirror of the start animation: it scales to 1.7x and moves down 16 dp, so a start
            // followed by a failure puts the icon back at its original vertical offset, at 1.7x
            // scale.
            ivSplashIcon.Animate()
                .SetStartDelay(300)
                .ScaleX(1.7f)
                .ScaleY(1.7f)
                .SetInterpolator(new DecelerateInterpolator())
                .TranslationYBy(ComplexUnitTypeHelper.DpToPx(activity, 16))
                .SetDuration(500);
        }

        private void RemoveSplashFromStack()
        {
            // Removes the splash view model from State's stack, then nulls the field so later
            // events stop touching it.
            State.RemoveFromStack(ViewModel);
            ViewModel = null;
        }

        private void SplashViewModel_LoadCompleted()
        {
            // Theme post-initialization runs before either branch below, whether state is restored
            // or the app starts fresh.
            BooruNav.Services.ThemeManager.PostInitialize();

            // Restore is tried only if the engine hasn't attempted it yet and the device settings
            // opt in; the == true comparison treats missing settings as false.
            if (!State.ApplicationEngine.AttemptedRestore && State.SettingsSet?.DeviceSettings?.ShouldSaveState == true)
            {
                State.NotifyRestorationStart();
                // RestoreState gets a success callback and a failure callback, each returning
                // true; its task is not awaited, so this handler returns before restoration
                // finishes.
                State.ApplicationEngine.RestoreState(
                    activity,
                    () =>
                    {
                        // On success the splash removal and the completion notice run through
                        // Marshaller, with NotifyRestorationCompleted given true as its first
                        // argument.
                        Marshaller.MarshalTask(() =>
                        {
                            RemoveSplashFromStack();
                            State.NotifyRestorationCompleted(true, false);
                        });
                        return true;
                    },
                    () =>
                    {
                        Marshaller.MarshalTask(() =>
                        {
                            // CompleteHack - Done on a Marshalled task to silence the exceptions coming from "can't begin".
                            _ = State.ApplicationEngine.ClearState();
                            // After a failed restore the app takes the fresh-start path: it
                            // activates a MainViewModel, then starts MainActivity.
                            State.TryActivateAndAddToStack((MainViewModel newViewModel) =>
                            {
                                var intent = new Android.Content.Intent(context, typeof(MainActivity));
                                // ClearTop, NewTask and SingleTop put MainActivity on top of its
                                // task and reuse a running instance there instead of stacking a
                                // new one.
                                intent.AddFlags(Android.Content.ActivityFlags.ClearTop);
                                intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                                intent.AddFlags(Android.Content.ActivityFlags.SingleTop);
                                // The new view model reaches MainActivity as the "__vmr" extra
                                // built by State.MakeExtra.
                                intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                                activity.StartActivity(intent);
                                return true;
                            }, null, (MainViewModel newViewModel, Func<MainViewModel, bool> onSuccess, Action onFailure) =>
                            {
                                return newViewModel.Activate<MainViewModel>(new BooruNav.Models.NavigationContext() { Engine = new NavigationEngine(newViewModel, true, true, true, false, true) }, false, false, onSuccess, onFailure);
                            });

                            RemoveSplashFromStack();
                            State.NotifyRestorationCompleted(false, false);
                        });

                        // This ClearState call runs at once in the failure callback, in addition
                        // to the one queued on the marshalled task above.
                        _ = State.ApplicationEngine.ClearState();

                        return true;
                    }).ConfigureAwait(false);
            }
            else
            {
                // Reached when a restore was already attempted or saving is off; the engine is
                // told that saving is disabled only if no restore has been attempted.
                if (!State.ApplicationEngine.AttemptedRestore)
                {
                    State.ApplicationEngine.NotifyStateSavingDisabled();
                }
                // Same activation as the restore-failure path, but it runs directly and is
                // followed by splash removal without any restoration notice.
                State.TryActivateAndAddToStack((MainViewModel newViewModel) =>
                {
                    var intent = new Android.Content.Intent(context, typeof(MainActivity));
                    intent.AddFlags(Android.Content.ActivityFlags.ClearTop);
                    intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                    intent.AddFlags(Android.Content.ActivityFlags.SingleTop);
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                }, null, (MainViewModel newViewModel, Func<MainViewModel, bool> onSuccess, Action onFailure) =>
                {
                    return newViewModel.Activate<MainViewModel>(new BooruNav.Models.NavigationContext() { Engine = new NavigationEngine(newViewModel, true, true, true, false, true) }, false, false, onSuccess, onFailure);
                });

                RemoveSplashFromStack();
            }
        }

        /// <summary>
        /// Startup stage saved by the permission request and passed back to AsyncInitialize after
        /// the answer; it stays 0 until a request arrives.
        /// </summary>
        int _resumeOnStartupStage = 0;
        private void SplashViewModel_PermissionsRequested(int resumeOnStartupStage)
        {
            _resumeOnStartupStage = resumeOnStartupStage;
            // Asks for every entry in permissions at once, always with request code 0.
            ActivityCompat.RequestPermissions(activity, permissions, 0);
        }

        internal bool CheckIfHasValidPermissions()
        {
            // Returns true as soon as any one of the listed permissions is granted to the
            // application context; all three need not be.
            if (permissions.Any((permission) => ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) == Android.Content.PM.Permission.Granted))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Storage permissions requested and checked together; the third is given as a raw string
        /// rather than as a Manifest constant.
        /// </summary>
        readonly string[] permissions = new string[]
        {
            Android.Manifest.Permission.ReadExternalStorage,
            Android.Manifest.Permission.WriteExternalStorage,
            "android.permission.WRITE_MEDIA_STORAGE",
        };

        internal void NotifyPermissionsUpdated(bool granted)
        {
            // The grant state is read from the system through CheckIfHasValidPermissions.
            if (CheckIfHasValidPermissions())
            {
                State.NotifyFilePermissionsGranted();
            }
            // Initialization resumes from the saved stage whether or not any permission was
            // granted.
            State.AsyncInitialize(_resumeOnStartupStage);
        }

        #endregion View Model Event callbacks
    }
}
