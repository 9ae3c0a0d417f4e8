/*
 * Binds the news screen to a NewsViewModel. DoBind finds the support and news widgets and sets up
 * the RecyclerView with a linear layout manager and a NewsItemAdapter that is given this binder.
 * It then replays the watched properties, subscribes, and routes both support clicks to the same
 * browser handler. Once the view model reports the news as fetched, DoViewModel_PropertyChanged
 * fills the support progress bar, its colors and its texts, and decides which support prompts are
 * visible. DoUnbind calls the base first, detaches the handlers, and releases each view, the
 * adapter and the layout manager.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Widget;
using AndroidX.RecyclerView.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using BooruNav.Droid.Adapters;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Services;
using DalbeNia.Helpers;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Button = Android.Widget.Button;
using Color = Android.Graphics.Color;
using LinearLayout = Android.Widget.LinearLayout;
using Math = System.Math;
using ProgressBar = Android.Widget.ProgressBar;
using RelativeLayout = Android.Widget.RelativeLayout;
using TextView = Android.Widget.TextView;

namespace BooruNav.Droid.Binders
{
    class NewsViewModelBinder : SimpleViewModelBinder<NewsViewModel>
    {
        private RelativeLayout rlSupportRequest;
        private LinearLayout llPatreon;
        private TextView tvPatreonPleaseHelpUs;
        private TextView tvPatreonSpecialMessage;
        private TextView tvPatreonSpecialThanks;
        private TextView tvPatreonProgressText;
        private TextView tvCurrentVersion;
        private TextView tvPatreonProgressPercentageText;
        private TextView tvPlayStoreHelpUs;
        private TextView tvPlayStore;
        private ProgressBar pbPatreonProgressBar;
        internal NewsItemAdapter newsItemsAdapter;
        private LinearLayoutManager linearLayoutManager;
        private NestedScrollView nsvContent;
        internal RecyclerView rvNewsItems;
        private Button btnBecomeAPatron;


        private void OverrideTheme()
        {
            // Themes the root container and the header by resource id, and btnBecomeAPatron as a
            // button.
            ThemeHelper.ApplyThemeTo(activity, new int[]
            {
                Resource.Id.content_container,
                Resource.Id.tvHeader
            },
            null, null, null, null, null, null, null, new Button[] { btnBecomeAPatron });
        }

        private protected override void DoBind()
        {
            rlSupportRequest = activity.FindViewById<RelativeLayout>(Resource.Id.rlSupportRequest);
            llPatreon = activity.FindViewById<LinearLayout>(Resource.Id.llPatreon);
            tvPatreonPleaseHelpUs = activity.FindViewById<TextView>(Resource.Id.tvPatreonPleaseHelpUs);
            tvPatreonSpecialMessage = activity.FindViewById<TextView>(Resource.Id.tvPatreonSpecialMessage);
            tvPatreonSpecialThanks = activity.FindViewById<TextView>(Resource.Id.tvPatreonSpecialThanks);
            tvPatreonProgressText = activity.FindViewById<TextView>(Resource.Id.tvPatreonProgressText);
            tvPatreonProgressPercentageText = activity.FindViewById<TextView>(Resource.Id.tvPatreonProgressPercentageText);
            tvPlayStoreHelpUs = activity.FindViewById<TextView>(Resource.Id.tvPlayStoreHelpUs);
            tvPlayStore = activity.FindViewById<TextView>(Resource.Id.tvPlayStore);
            pbPatreonProgressBar = activity.FindViewById<ProgressBar>(Resource.Id.pbPatreonProgressBar);
            tvCurrentVersion = activity.FindViewById<TextView>(Resource.Id.tvCurrentVersion);
            rvNewsItems = activity.FindViewById<RecyclerView>(Resource.Id.rvNewsItems);
            btnBecomeAPatron = activity.FindViewById<Button>(Resource.Id.btnBecomeAPatron);

            linearLayoutManager = new LinearLayoutManager(activity);

            // Auto-measure is off, and HasFixedSize tells the RecyclerView that its own size does
            // not depend on the adapter contents, so item changes do not force it to re-measure
            // itself.
            linearLayoutManager.AutoMeasureEnabled = false;
            rvNewsItems.SetLayoutManager(linearLayoutManager);
            rvNewsItems.HasFixedSize = true;

            // The adapter receives the activity, the context, the view model and this binder
            // before it is attached; stable ids are off, so items are not matched by id across
            // updates.
            newsItemsAdapter = new NewsItemAdapter();
            newsItemsAdapter.HasStableIds = false;
            newsItemsAdapter.BindTo(activity, context, viewModel, this);

            rvNewsItems.SetAdapter(newsItemsAdapter);
            // Nested scrolling is off, so the RecyclerView does not take part in nested scroll
            // dispatch with a scrolling parent.
            rvNewsItems.NestedScrollingEnabled = false;

            // The current values are pushed once before subscribing, so the screen reflects news
            // that was already fetched when binding starts.
            foreach(string property in listeningViewModelProperties)
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(property));
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The layout's own text serves as the format string, and AppVersion fills its {0}
            // placeholder. This works only once, because the text is then replaced by the
            // formatted result.
            tvCurrentVersion.Text = string.Format(tvCurrentVersion.Text, State.AppInfo.AppVersion);

            // The button and the whole panel share a single handler.
            btnBecomeAPatron.Click += LlPatreon_Click;
            llPatreon.Click += LlPatreon_Click;

            OverrideTheme();
        }

        private protected override void DoUnbind()
        {
            base.DoUnbind();
            btnBecomeAPatron.Click -= LlPatreon_Click;
            llPatreon.Click -= LlPatreon_Click;
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            GCHelper.DisposeAndSetNull(ref rlSupportRequest);
            GCHelper.DisposeAndSetNull(ref llPatreon);
            GCHelper.DisposeAndSetNull(ref tvPatreonPleaseHelpUs);
            GCHelper.DisposeAndSetNull(ref tvPatreonSpecialMessage);
            GCHelper.DisposeAndSetNull(ref tvPatreonSpecialThanks);
            GCHelper.DisposeAndSetNull(ref tvPatreonProgressText);
            GCHelper.DisposeAndSetNull(ref tvPatreonProgressPercentageText);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreHelpUs);
            GCHelper.DisposeAndSetNull(ref tvPlayStore);
            GCHelper.DisposeAndSetNull(ref pbPatreonProgressBar);
            GCHelper.DisposeAndSetNull(ref tvCurrentVersion);
            GCHelper.DisposeAndSetNull(ref nsvContent);
            GCHelper.DisposeAndSetNull(ref rvNewsItems);
            GCHelper.DisposeAndSetNull(ref btnBecomeAPatron);
            GCHelper.DisposeAndSetNull(ref newsItemsAdapter);
            GCHelper.DisposeAndSetNull(ref linearLayoutManager);
        }

        private void LlPatreon_Click(object sender, EventArgs e)
        {
            // Opens a fixed web page in the system browser. The returned task is not awaited, so
            // the click handler returns at once and any failure is not observed here.
            Browser.OpenAsync("https://patreon.com/dalbenia").ConfigureAwait(false);
        }

        private void BtnRetryConnect_Click(object sender, EventArgs e)
        {
            State.NewsManager.FetchNews();
        }

        private protected override void DoEnforceUpdate()
        {
            // The base update runs first, and then the watched properties are replayed through
            // DoViewModel_PropertyChanged.
            base.DoEnforceUpdate();
            InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
        }

        /// <summary>
        /// Both names lead to the same refresh branch in DoViewModel_PropertyChanged.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new string[]
        {
            nameof(NewsViewModel.NewsFetched),
            nameof(NewsViewModel.FailedToFetchNews),
        };

        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(viewModel.NewsFetched):
                case nameof(viewModel.FailedToFetchNews):
                    // Nothing changes unless NewsFetched is true, so a FailedToFetchNews
                    // notification on its own leaves the widgets as they were.
                    if(viewModel.NewsFetched)
                    {
                        if (viewModel.PatreonProgressAvailable)
                        {
                            // Styling the bar needs a color; without one, only the progress value
                            // and text are updated on the existing drawable.
                            if (viewModel.PatreonProgressBarColor.HasValue)
                            {
                                tvPatreonProgressPercentageText.Text = viewModel.PatreonProgressPercentageText;
                                tvPatreonProgressPercentageText.SetTextColor(viewModel.PatreonProgressBarColor.Value.GetPlatformColor());

                                LinearLayout.LayoutParams pbLayoutParams = (LinearLayout.LayoutParams)pbPatreonProgressBar.LayoutParameters;
                                // 4 dp is converted to pixels for the current screen density, for
                                // example 8 px at density 2.0, and the bottom margin reuses that
                                // pixel value.
                                pbLayoutParams.Height = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 4, activity.Resources.DisplayMetrics);
                                pbLayoutParams.BottomMargin = pbLayoutParams.Height;
                                pbPatreonProgressBar.LayoutParameters = pbLayoutParams;

                                // Mutate gives this drawable its own state, so recoloring its
                                // layers does not change other uses of the same resource.
                                LayerDrawable originalDrawable = (LayerDrawable)ResourcesCompat.GetDrawable(activity.Resources, Resource.Drawable.progress_bar_layered_material, null).Mutate();
                                // The progress layer takes the configured color. The
                                // secondary-progress layer is dark gray and the background is the
                                // configured color, each blended at 0.5 with fully transparent
                                // black.
                                UI.SetDrawableColor(originalDrawable.FindDrawableByLayerId(Android.Resource.Id.Progress), viewModel.PatreonProgressBarColor.Value.GetPlatformColor());
                                UI.SetDrawableColor(originalDrawable.FindDrawableByLayerId(Android.Resource.Id.SecondaryProgress), ColorHelper.BlendColors(Color.Argb(255, 48, 48, 48), Color.Argb(0, 0, 0, 0), 0.5));
                                UI.SetDrawableColor(originalDrawable.FindDrawableByLayerId(Android.Resource.Id.Background), ColorHelper.BlendColors(viewModel.PatreonProgressBarColor.Value.GetPlatformColor(), Color.Argb(0, 0, 0, 0), 0.5));
                                pbPatreonProgressBar.ProgressDrawable = originalDrawable;
                            }

                            // With Max at 100, the percentage maps straight onto the bar.
                            pbPatreonProgressBar.Max = 100;
                            // From API 24 on, SetProgress can animate, and animation is requested
                            // only below 100; for example, 42 animates, while 100 jumps straight
                            // to full.
                            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
                                pbPatreonProgressBar.SetProgress(viewModel.PatreonProgressPercentage, viewModel.PatreonProgressPercentage < 100);
                            else
                                pbPatreonProgressBar.Progress = viewModel.PatreonProgressPercentage;
                            tvPatreonProgressText.Text = viewModel.PatreonProgressText;
                        }

                        // Texts and colors are replaced only when the view model supplies them;
                        // otherwise the layout defaults or earlier values remain.
                        if (viewModel.PatreonSpecialThanks != null)
                            tvPatreonSpecialThanks.Text = viewModel.PatreonSpecialThanks;
                        if (viewModel.PatreonSpecialThanksColor.HasValue)
                            tvPatreonSpecialThanks.SetTextColor(viewModel.PatreonSpecialThanksColor.Value.GetPlatformColor());
                        if (viewModel.PatreonSpecialMessage != null)
                            tvPatreonSpecialMessage.Text = viewModel.PatreonSpecialMessage;
                        if (viewModel.PatreonSpecialMessageColor.HasValue)
                            tvPatreonSpecialMessage.SetTextColor(viewModel.PatreonSpecialMessageColor.Value.GetPlatformColor());

                        // The support panel follows PatreonProgressAvailable. After a fetch, the
                        // please-help text and the button are always hidden and the store help
                        // text is always shown, while tvPlayStore appears only when there are no
                        // special thanks.
                        rlSupportRequest.Visibility = viewModel.PatreonProgressAvailable ? ViewStates.Visible : ViewStates.Gone;
                        llPatreon.Visibility = viewModel.PatreonProgressAvailable ? ViewStates.Visible : ViewStates.Gone;

                        tvPatreonPleaseHelpUs.Visibility = ViewStates.Gone;
                        btnBecomeAPatron.Visibility = ViewStates.Gone;

                        tvPlayStoreHelpUs.Visibility = ViewStates.Visible;
                        tvPlayStore.Visibility = viewModel.PatreonSpecialThanks == null ? ViewStates.Visible : ViewStates.Gone;
                        tvPatreonSpecialMessage.Visibility = viewModel.PatreonSpecialMessage != null ? ViewStates.Visible : ViewStates.Gone;
                        tvPatreonSpecialThanks.Visibility = viewModel.PatreonSpecialThanks != null ? ViewStates.Visible : ViewStates.Gone;
                    }
                    break;
            }
        }
    }
}
