/*
 * Represents a tag on a post or in a search, bound to the UI through change notifications. Its
 * identity and JSON form rest on CompositeText, which puts the blacklist state into a leading '-'
 * before Text. DeterminantTagType reduces the Type flags to one category, limited by the tag types
 * the current API handler supports. Every colour and brush is derived from that category. Changes
 * to Type or IsSelected call UpdateData, which re-raises the derived display properties.
 */
using System;
using Android.Graphics;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using System.Xml.Serialization;
using Newtonsoft.Json;
using DalbeNia.BooruClient.Models;
using BooruNav;
using DalbeNia.Booru.Enums;
using DalbeNia.BooruClient.Models.Settings;

namespace DalbeNia.Booru.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TagReference : ObservableObject, IEquatable<TagReference>, IDisposable
    {
        /// <summary>
        /// Dispose and the finalizer share one path guarded by this flag, so repeated calls return
        /// at once.
        /// </summary>
        private bool disposed;
        ~TagReference()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        /// <summary>
        /// Caches the DeterminantTagType result and the supported-type set it was computed against.
        /// </summary>
        private TagType determinantExpectedTagTypes;
        private TagType determinantTagType;
        internal TagType DeterminantTagType
        {
            get
            {
                // The Selected flag is ignored when choosing the category, and unknown types
                // return Unknown at once.
                var typeWithoutSelection = Type & ~TagType.Selected;
                if (typeWithoutSelection == TagType.Unknown || typeWithoutSelection == TagType.UnknownI)
                {
                    return TagType.Unknown;
                }

                // Without an API handler, or with one that reports no supported types, no category
                // can be chosen.
                var supportedTagTypes = State.BooruAPIHandler?.SupportedTagTypes ?? TagType.Unknown;
                if (supportedTagTypes == TagType.Unknown)
                {
                    return TagType.Unknown;
                }
                else if (Type != TagType.Unknown && (determinantTagType == TagType.Unknown || (determinantExpectedTagTypes != supportedTagTypes)))
                {
                    // The category is recomputed only while the cache is still Unknown or the
                    // handler's supported set has changed. Otherwise the last result is returned,
                    // even if Type has changed since.
                    determinantExpectedTagTypes = supportedTagTypes;

                    if ((Type & supportedTagTypes & TagType.Species) != 0)
                    {
                        determinantTagType = TagType.Species;
                    }
                    else if ((Type & supportedTagTypes & TagType.Character) != 0)
                    {
                        determinantTagType = TagType.Character;
                    }
                    else if ((Type & supportedTagTypes & TagType.Copyright) != 0)
                    {
                        determinantTagType = TagType.Copyright;
                    }
                    else if ((Type & supportedTagTypes & TagType.Artist) != 0)
                    {
                        determinantTagType = TagType.Artist;
                    }
                    else if ((Type & supportedTagTypes & TagType.General) != 0)
                    {
                        determinantTagType = TagType.General;
                    }
                    else if ((Type & TagType.Metadata) != 0)
                    {
                        determinantTagType = TagType.Metadata;
                    }
                    else if ((Type & TagType.Rating) != 0)
                    {
                        determinantTagType = TagType.Rating;
                    }
                }

                return determinantTagType;
            }
        }

        /// <summary>
        /// A selected tag reports Selected whatever its category.
        /// </summary>
        internal TagType SelectedOrDeterminantTagType
        {
            get
            {
                if ((Type & TagType.Selected) != 0)
                {
                    return TagType.Selected;
                }
                return DeterminantTagType;
            }
        }

        public override string ToString() => CompositeText;

        /// <summary>
        /// Hash and equality both use CompositeText with ordinal comparison, so cat and -cat are
        /// different tags and case matters.
        /// </summary>
        public override int GetHashCode() => CompositeText?.GetHashCode() ?? 0;

        public bool Equals(TagReference other) => String.Equals(this.CompositeText, other.CompositeText, StringComparison.Ordinal);


        internal bool IsTagSeparator => TagHighlight == TagHighlight.Separator;

        /// <summary>
        /// Starts at -1 until a count is assigned.
        /// </summary>
        private int postsCount = -1;
        internal int PostsCount
        {
            get => postsCount;
            set => SetProperty(ref postsCount, value);
        }

        private TagHighlight tagHighlight;
        public TagHighlight TagHighlight
        {
            get => tagHighlight;
            set => SetProperty(ref tagHighlight, value);
        }

        private bool isReadOnly = false;
        public bool IsReadOnly
        {
            get => isReadOnly;
            set => SetProperty(ref isReadOnly, value);
        }

        /// <summary>
        /// A change also notifies CompositeText, whose value carries the '-' prefix.
        /// </summary>
        private bool isBlacklisted = false;
        public bool IsBlacklisted
        {
            get => isBlacklisted;
            set
            {
                if (SetProperty(ref isBlacklisted, value))
                {
                    OnPropertyChanged(nameof(CompositeText));
                }
            }
        }

        /// <summary>
        /// A change calls UpdateData so the selection-dependent brushes and thicknesses refresh.
        /// </summary>
        private bool isSelected = false;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (SetProperty(ref isSelected, value))
                {
                    UpdateData();
                }
            }
        }

        public bool IsHighlighted { get; set; } = false;
        public bool IsDeleteHighlighted { get; set; }
        public bool IsBlacklistHighlighted { get; set; }

        private string text;
        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        /// <summary>
        /// Each instance takes the next number from the shared static counter; the first instance
        /// gets 1.
        /// </summary>
        private int uid = ++next_uid;
        private static int next_uid = 0;
        /// <summary>
        /// Raises notifications for Type and for every brush and thickness derived from the
        /// category or from selection; the Type and IsSelected setters call it.
        /// </summary>
        internal void UpdateData()
        {
            OnPropertyChanged(nameof(Type));
            OnPropertyChanged(nameof(BlacklistBrush));
            OnPropertyChanged(nameof(TextBrush));
            OnPropertyChanged(nameof(DeleteBrush));
            OnPropertyChanged(nameof(BorderBrush));
            OnPropertyChanged(nameof(BorderThickness));
            OnPropertyChanged(nameof(LeftInnerBorderThickness));
            OnPropertyChanged(nameof(RightInnerBorderThickness));
            OnPropertyChanged(nameof(NewTagBackgroundBrush));
            OnPropertyChanged(nameof(NewTextBackgroundBrush));
        }

        private TagType type;
        /// <summary>
        /// DefaultValueHandling.Include writes the type even when it holds the enum's default
        /// value.
        /// </summary>
        [JsonProperty("y", DefaultValueHandling = DefaultValueHandling.Include)]
        public TagType Type
        {
            get => type;
            set
            {
                if (SetProperty(ref type, value))
                {
                    UpdateData();
                }
            }
        }

        /// <summary>
        /// Serialized under the key t, so the blacklist state travels inside the text.
        /// </summary>
        [JsonProperty("t")]
        public string CompositeText
        {
            get => IsBlacklisted ? ("-" + Text) : Text;
            set
            {
                // Only the first '-' is stripped: -cat gives Text cat with IsBlacklisted true, and
                // --cat gives Text -cat. A null value clears the blacklist and sets Text to null.
                if (value?.StartsWith('-') == true)
                {
                    IsBlacklisted = true;
                    Text = value.Substring(1);
                }
                else
                {
                    IsBlacklisted = false;
                    Text = value;
                }
            }
        }

        private bool buttonsAreVisible = false;
        public bool ButtonsAreVisible
        {
            // A read-only tag never reports visible buttons, whatever the stored flag holds.
            get => !IsReadOnly && buttonsAreVisible;
            set
            {
                if (SetProperty(ref buttonsAreVisible, value))
                {
                    OnPropertyChanged(nameof(FontWeight));
                }
            }
        }

        /// <summary>
        /// Maps the category to a fixed colour. Rating, Selected and any other value get the same
        /// colour as Unknown.
        /// </summary>
        private Color backgroundColor => DeterminantTagType switch
        {
            TagType.Unknown => Color.Argb(255, 170, 170, 170),
            TagType.General => Color.Argb(255, 0, 111, 250),
            TagType.Artist => Color.Argb(255, 170, 0, 0),
            TagType.Copyright => Color.Argb(255, 170, 0, 170),
            TagType.Character => Color.Argb(255, 0, 170, 0),
            TagType.Species => Color.Argb(255, 237, 93, 31),
            TagType.Metadata => Color.Argb(255, 180, 148, 24),
            _ => Color.Argb(255, 170, 170, 170)
        };

        public Color BackgroundColor => backgroundColor;

        public Color BlacklistColor => backgroundColor;
        /// <summary>
        /// Each read of a brush property creates a new ColorDrawable.
        /// </summary>
        public Android.Graphics.Drawables.Drawable BlacklistBrush => new Android.Graphics.Drawables.ColorDrawable(backgroundColor);

        /// <summary>
        /// An unselected tag uses Color.Transparent; a selected one uses the category colour passed
        /// through MultiplyAlpha(0.66).
        /// </summary>
        public Color TextColor => isSelected ? backgroundColor.MultiplyAlpha(0.66) : Color.Transparent;
        public Android.Graphics.Drawables.Drawable TextBrush => new Android.Graphics.Drawables.ColorDrawable(isSelected ? backgroundColor.MultiplyAlpha(0.66) : Color.Transparent);

        public Android.Graphics.Drawables.Drawable NewTagBackgroundBrush => new Android.Graphics.Drawables.ColorDrawable(isSelected ? backgroundColor.MultiplyAlpha(0.66) : Color.Transparent);
        public Android.Graphics.Drawables.Drawable NewTextBackgroundBrush => new Android.Graphics.Drawables.ColorDrawable(isSelected ? backgroundColor.MultiplyAlpha(0.66) : Color.Transparent);

        public Color DeleteColor => backgroundColor;
        public Android.Graphics.Drawables.Drawable DeleteBrush => new Android.Graphics.Drawables.ColorDrawable(backgroundColor);

        public Color BorderColor => backgroundColor;
        public Android.Graphics.Drawables.Drawable BorderBrush => new Android.Graphics.Drawables.ColorDrawable(backgroundColor);

        /// <summary>
        /// The outer border is 2 whether selected or not. Only the inner borders change: 2 when
        /// selected, 1 otherwise.
        /// </summary>
        public int BorderThickness => isSelected ? 2 : 2;
        public int LeftInnerBorderThickness => isSelected ? 2 : 1;
        public int RightInnerBorderThickness => isSelected ? 2 : 1;

        /// <summary>
        /// Reads the field rather than ButtonsAreVisible, so a read-only tag with the flag set
        /// still reports 2.
        /// </summary>
        public int FontWeight => buttonsAreVisible ? 2 : 1;
    }

    /// <summary>
    /// A compact text-and-type pair with the JSON keys x and y.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagInfoDefinition
    {
        [JsonProperty("x")]
        internal string Text { get; set; }
        [JsonProperty("y")]
        internal TagType Type { get; set; }
    }
}
