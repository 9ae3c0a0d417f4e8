/*
 * Connects Android's text filtering to the tag view model. Each filter pass writes the typed text
 * into SetTagsViewModel.EnterNewTag and runs the view model's suggestion update command when it
 * can execute. The result carries only the number of suggestions the view model then holds.
 */
using Android.Runtime;
using Android.Widget;
using BooruNav.Droid.Adapters;
using BooruNav.ViewModels;
using Android.Runtime;
using Android.Widget;
using Java.Lang;
using DalbeNia.Booru.Models;

namespace BooruNav.Droid.Filters
{
	[Register("boorunav.Droid.Filters.TagReferencesFilter")]
	internal class TagReferencesFilter : Filter
	{
		private TagSuggestionsAdapter tagSuggestionsAdapter;
		private SetTagsViewModel setTagsViewModel;

		/// <summary>
		/// Used by the Android runtime to wrap an existing Java peer; both fields stay null on this
		/// path.
		/// </summary>
		public TagReferencesFilter(nint javaReference,
			JniHandleOwnership transfer) : base(
			javaReference, transfer)
		{
		}

		public TagReferencesFilter(TagSuggestionsAdapter tagSuggestionsAdapter, SetTagsViewModel setTagsViewModel)
		{
			this.tagSuggestionsAdapter = tagSuggestionsAdapter;
			this.setTagsViewModel = setTagsViewModel;
		}

		protected override Filter.FilterResults PerformFiltering(ICharSequence constraint)
		{
			FilterResults filterResult = new FilterResults();
			// A null or empty constraint clears the entered tag rather than keeping the previous
			// text.
			if (constraint == null || constraint.Length() == 0)
			{
				setTagsViewModel.EnterNewTag = "";
			}
			else
			{
				setTagsViewModel.EnterNewTag = constraint.ToString();
			}

			// The command is skipped when CanExecute is false, leaving TagSuggestions as it was.
			if (setTagsViewModel.UpdateTagSuggestionsCommand.CanExecute(null))
				setTagsViewModel.UpdateTagSuggestionsCommand.Execute(null);
			// Read after the command has run, so it counts whatever the command left in
			// TagSuggestions.
			filterResult.Count = setTagsViewModel.TagSuggestions.Count;

			return filterResult;
		}

		protected override void PublishResults(ICharSequence constraint, FilterResults results)
		{
			
		}
	}
}
