/*
 * Feeds a spinner of booru profiles from the settings view model, building each row in code rather
 * than from the layout resource given to the base adapter. Collection changes go through the
 * binding helper, which keeps the bindings list in step with the profiles and hooks
 * BooruProfile_PropertyChanged, and then the adapter is refreshed. A static table maps watched
 * property names to actions that write a profile's name and icon into a binding's views. Rows run
 * every action when first built, and later property changes rerun only the matching action through
 * the activity. The closed spinner shows one shared row that is rebound to whichever profile
 * GetView last asked for, while each drop-down row is built once per profile and cached in its
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Bumptech.Glide;
using Java.Lang;
using DalbeNia.BooruClient.Models.Settings;
using Color = Android.Graphics.Color;
using View = Android.Views.View;

namespace BooruNav.Droid.Adapters
{
    [Android.Runtime.Register("boorunav.Droid.Adapters.ProfileSpinnerAdapter")]
    internal class ProfileSpinnerAdapter : ArrayAdapter
    {
        /// <summary>
        /// Current profile collection. EnforceUpdate can swap it for a new instance from the view
        /// model, so the handler subscription has to move with it.
        /// </summary>
        private ObservableCollection<BooruProfile> items;
        private ViewModels.SettingsViewModel viewModel;
        private Context context;
        private Android.App.Activity activity;

        /// <summary>
        /// Ties one profile to the views built for it. The views stay null until its row is first
        /// requested, and Activity is what property-change updates are marshalled with.
        /// </summary>
        private class Binding : DalbeNia.Emvvm.Interfaces.IUIBinding
        {
            internal Android.App.Activity Activity { get; set; }
            public BooruProfile BooruProfile { get; set; }
            public DalbeNia.Emvvm.Base.ObservableObject BoundItem
            {
                get => BooruProfile;
                set => BooruProfile = (BooruProfile)value;
            }
            public bool IsBound => BoundItem is not null;

            public RelativeLayout Layout;
            public TextView TextView;
            public ImageView ImageView;

            public bool CanBeUsed()
            {
                // True only once a row's views exist. Property-change updates are skipped before
                // then.
                return Activity is not null && BooruProfile is not null && Layout is not null && TextView is not null && ImageView is not null;
            }

            public bool NeedsView()
            {
                // True for a binding that has a profile but no built row yet. This is what makes
                // GetView and GetDropDownView build views instead of reusing them.
                return BooruProfile is not null && Activity is null && Layout is null && TextView is null && ImageView is null;
            }

            public bool OwnsObject(object obj)
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
                Layout?.Dispose();
                TextView?.Dispose();
                ImageView?.Dispose();
                BooruProfile = null;
                Layout = null;
                TextView = null;
                ImageView = null;
            }
        }

        /// <summary>
        /// Backs the closed spinner only. It is not in bindings, so profile property changes don't
        /// reach it, and its row is refreshed by the next GetView.
        /// </summary>
        private Binding displayBinding = new Binding();
        /// <summary>
        /// Bindings produced by the binding helper for the profiles in items. Drop-down rows are
        /// cached here.
        /// </summary>
        private readonly List<Binding> bindings = new List<Binding>();

        /// <summary>
        /// Used by the Android runtime to wrap an existing Java object. No collection is attached
        /// in this case.
        /// </summary>
        public ProfileSpinnerAdapter(IntPtr a, Android.Runtime.JniHandleOwnership b) : base(a, b)
        {
        }

        /// <summary>
        /// The base layout resource goes unused for display, because both row kinds are built by
        /// hand below.
        /// </summary>
        public ProfileSpinnerAdapter(Android.App.Activity activity, Context context, ViewModels.SettingsViewModel viewModel) : base(context, Android.Resource.Layout.SimpleSpinnerDropDownItem)
        {
            this.activity = activity;
            this.context = context;
            this.viewModel = viewModel;
            items = viewModel.BooruProfiles;
            items.CollectionChanged += Items_CollectionChanged;
            // Replays the existing profiles as an Add, so bindings exist for items that were in
            // the collection before the handler was attached.
            Items_CollectionChanged(null, new(NotifyCollectionChangedAction.Add, items));
            // The table is static and filled once, so every instance shares the same actions.
            RegisterBooruProfileBindingsActions();
        }

        ~ProfileSpinnerAdapter()
        {
            // Reports every profile as removed so their bindings can be dropped, then detaches the
            // handler.
            Items_CollectionChanged(null, new(NotifyCollectionChangedAction.Remove, items));
            items.CollectionChanged -= Items_CollectionChanged;
        }

        /// <summary>
        /// The view model's collection and profiles outlive the adapter, and their subscriptions
        /// keep it from being finalized, so disposing detaches them as the finalizer does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Items_CollectionChanged(null, new(NotifyCollectionChangedAction.Remove, items));
                items.CollectionChanged -= Items_CollectionChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Re-reads BooruProfiles from the view model for when it now holds a different collection
        /// instance. The Remove has to run while items still refers to the old collection. The Add
        /// runs after the new one is subscribed, so changes made from then on are also caught.
        /// </summary>
        public void EnforceUpdate()
        {
            Items_CollectionChanged(null, new(NotifyCollectionChangedAction.Remove, items));
            items.CollectionChanged -= Items_CollectionChanged;
            items = viewModel.BooruProfiles;
            items.CollectionChanged += Items_CollectionChanged;
            Items_CollectionChanged(null, new(NotifyCollectionChangedAction.Add, items));
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The same path serves real changes and the synthetic Add/Remove replays built by the
            // constructor, Dispose, the finalizer and EnforceUpdate.
            DalbeNia.Emvvm.Helpers.BindingHelper.UpdateBindingsFor(items, e, bindings, BooruProfile_PropertyChanged, null);

            // Any exception from the refresh is discarded, so the binding update above still
            // stands.
            try
            {
                this.NotifyDataSetChanged();
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Maps a property name to the view update it triggers, shared across instances. Changes to
        /// any other property are ignored.
        /// </summary>
        private static Dictionary<string, Action<Binding>> listeningBooruProfileProperties = new();
        private static void RegisterBooruProfileBindingsActions()
        {
            if (!listeningBooruProfileProperties.Any())
            {
                listeningBooruProfileProperties.Add("Name", (binding) =>
                {
                    binding.TextView.Text = binding.BooruProfile.Name;
                });

                listeningBooruProfileProperties.Add("FavIcoUri", (binding) =>
                {
                    // There are three cases: blank profiles, command profiles drawn from bundled
                    // icons, and regular profiles that use a downloaded favicon.
                    if (binding.BooruProfile.IsBlank)
                    {
                        binding.ImageView.SetBackgroundColor(Color.Transparent);
                    }
                    else if (binding.BooruProfile.IsCommand)
                    {
                        // Command entries tint the loaded image with their color and choose the
                        // icon by comparing packed ARGB values. LightBlue gives the info icon,
                        // Goldenrod the star and DarkSalmon the heart; any other color is just
                        // painted as the background.
                        binding.ImageView.SetColorFilter(binding.BooruProfile.FavIcoBackgroundColor, PorterDuff.Mode.SrcIn);
                        if (binding.BooruProfile.FavIcoBackgroundColor.ToArgb() == Color.LightBlue.ToArgb())
                        {
                            Glide.With(binding.ImageView).Load(Resource.Drawable.info_icon).Into(binding.ImageView);
                        }
                        else if (binding.BooruProfile.FavIcoBackgroundColor.ToArgb() == Color.Goldenrod.ToArgb())
                        {
                            Glide.With(binding.ImageView).Load(Resource.Drawable.star_icon).Into(binding.ImageView);
                        }
                        else if (binding.BooruProfile.FavIcoBackgroundColor.ToArgb() == Color.DarkSalmon.ToArgb())
                        {
                            Glide.With(binding.ImageView).Load(Resource.Drawable.heart_icon).Into(binding.ImageView);
                        }
                        else
                        {
                            binding.ImageView.SetBackgroundColor(binding.BooruProfile.FavIcoBackgroundColor);
                        }
                    }
                    else
                    {
                        // The same ImageView may earlier have shown a command profile, above all
                        // the shared display row, so its tint is cleared first.
                        binding.ImageView.ClearColorFilter();
                        if (binding.BooruProfile.HasFavIco)
                        {
                            binding.ImageView.SetBackgroundColor(binding.BooruProfile.FavIcoBackgroundColor);
                            var icoFile = new Java.IO.File(binding.BooruProfile.FavIcoUri.AbsolutePath);
                            // Returns once the file is handed to Glide. A missing file falls
                            // through to the fetch below, like a profile with no favicon.
                            if (icoFile.Exists())
                            {
                                Glide.With(binding.ImageView).Load(icoFile).Into(binding.ImageView);
                                return;
                            }
                        }
                        else
                        {
                            // Without a favicon, the theme's accent color fills the box and any
                            // image Glide had put there is cleared.
                            binding.ImageView.SetBackgroundColor(Services.ThemeManager.CurrentTheme.WitheredAccentColor);
                            Glide.With(binding.ImageView).Clear(binding.ImageView);
                        }
                        if (!binding.BooruProfile.TriedFetchingFavico)
                        {
                            // Started without awaiting, and only while TriedFetchingFavico is
                            // false. If the fetch later raises a FavIcoUri change, this action
                            // runs again through BooruProfile_PropertyChanged.
                            binding.BooruProfile.TryFetchFavIco().ConfigureAwait(false);
                        }
                    }
                });
            }
        }
        private void BooruProfile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Properties not in the table need no view work.
            if (listeningBooruProfileProperties.TryGetValue(e.PropertyName, out Action<Binding> action))
            {
                // Looks the profile up by reference among the per-profile bindings; the shared
                // display binding is not searched.
                var binding = bindings.Find(x => x.BooruProfile == (BooruProfile)sender);
                // Rows not built yet have nothing to update, and they pick up current values when
                // they are built.
                if (binding is not null && binding.CanBeUsed())
                {
                    // The view work is handed to the marshaller with the activity instead of
                    // running directly on the thread that raised the event.
                    Services.Marshaller.MarshalTask(() => { action(binding); }, activity);
                }
            }
        }

        public override int Count => items.Count;

        /// <summary>
        /// Returns the position itself rather than the profile; the profile is read from items by
        /// index.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return position;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// convertView is ignored, because the closed spinner always shows displayBinding's single
        /// layout.
        /// </summary>
        public override View GetView(int position, View convertView, Android.Views.ViewGroup parent)
        {
            var booruProfile = items[position];
            // Rebinding the shared binding on every call also decides which row GetDropDownView
            // highlights.
            displayBinding.BoundItem = booruProfile;

            // Runs only on the first call. After it the binding holds views, so NeedsView stays
            // false and later calls take the reuse branch.
            if (displayBinding is not null && displayBinding.NeedsView())
            {
                var rlL = new RelativeLayout(context)
                {
                    LayoutParameters = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, AbsListView.LayoutParams.WrapContent)
                };
                // Sizes are 4sp vertical padding, a 16x16sp icon with an 8sp gap before the text,
                // and 18sp white text.
                rlL.SetPadding(0, Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4), 0, Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4));

                // The id lets the text's RightOf rule refer to the icon.
                var logo = new ImageView(context)
                {
                    Id = Resource.Id.favIcon
                };
                var logoParams = new RelativeLayout.LayoutParams(Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16), Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16));
                logoParams.AddRule(LayoutRules.AlignParentStart);
                logoParams.AddRule(LayoutRules.CenterVertical);
                logoParams.RightMargin = Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 8);
                logo.LayoutParameters = logoParams;
                rlL.AddView(logo);

                var text = new TextView(context);
                var textParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.WrapContent);
                textParams.AddRule(LayoutRules.RightOf, logo.Id);
                textParams.AddRule(LayoutRules.CenterVertical);
                text.LayoutParameters = textParams;
                text.SetTextColor(Color.White);
                text.Text = displayBinding.BooruProfile.Name;
                text.SetTextSize(Android.Util.ComplexUnitType.Sp, 18);
                rlL.AddView(text);

                displayBinding.Activity = activity;
                displayBinding.Layout = rlL;
                displayBinding.TextView = text;
                displayBinding.ImageView = logo;

                // Runs every action once to fill in the name and icon for the new row.
                foreach (var item in listeningBooruProfileProperties)
                {
                    item.Value(displayBinding);
                }

                return rlL;
            }
            else if (displayBinding is not null)
            {
                // Rewrites the existing row for the newly bound profile and returns the same view
                // object each time.
                foreach (var item in listeningBooruProfileProperties)
                {
                    item.Value(displayBinding);
                }
                return displayBinding.Layout;
            }

            return null;
        }

        public override View GetDropDownView(int position, View convertView, Android.Views.ViewGroup parent)
        {
            var booruProfile = items[position];
            // Only profiles that have a binding get a row; otherwise null is returned.
            var binding = bindings.Find(x => x.BooruProfile == booruProfile);
            // The row is built once per profile, then cached in its binding.
            if (binding is not null && binding.NeedsView())
            {
                var rlL = new RelativeLayout(context)
                {
                    LayoutParameters = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, AbsListView.LayoutParams.WrapContent)
                };
                rlL.SetPadding(0, Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4), 0, Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4));

                var logo = new ImageView(context)
                {
                    Id = Resource.Id.favIcon
                };
                var logoParams = new RelativeLayout.LayoutParams(Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16), Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16));
                logoParams.AddRule(LayoutRules.AlignParentStart);
                logoParams.AddRule(LayoutRules.CenterVertical);
                logoParams.RightMargin = Droid.PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 8);
                logo.LayoutParameters = logoParams;
                rlL.AddView(logo);

                var text = new TextView(context);
                var textParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.WrapContent);
                textParams.AddRule(LayoutRules.RightOf, logo.Id);
                textParams.AddRule(LayoutRules.CenterVertical);
                text.LayoutParameters = textParams;
                text.SetTextColor(Color.White);
                text.Text = binding.BooruProfile.Name;
                text.SetTextSize(Android.Util.ComplexUnitType.Sp, 18);
                rlL.AddView(text);

                binding.Activity = activity;
                binding.Layout = rlL;
                binding.TextView = text;
                binding.ImageView = logo;

                foreach (var item in listeningBooruProfileProperties)
                {
                    item.Value(binding);
                }

                // Highlights the row whose profile GetView last bound, which is the one shown in
                // the closed spinner.
                binding.Layout.SetBackgroundColor(binding.BooruProfile == displayBinding?.BooruProfile ? Services.ThemeManager.CurrentTheme.BackgroundHighlightColor : Color.Transparent);
                return rlL;
            }
            else if (binding is not null)
            {
                // The background is set again on each call because the displayed profile may have
                // changed since the row was cached.
                binding.Layout.SetBackgroundColor(binding.BooruProfile == displayBinding?.BooruProfile ? Services.ThemeManager.CurrentTheme.BackgroundHighlightColor : Color.Transparent);
                return binding.Layout;
            }
        
            return null;
        }
    }
}
