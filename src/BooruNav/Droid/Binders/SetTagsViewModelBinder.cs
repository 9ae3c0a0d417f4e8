/*
 * Binds the tag-setting screen to its view model in both directions. DoBind looks up the views,
 * attaches the suggestion and tag-list adapters, and subscribes to view and view model events. It
 * then replays the listened properties so the screen starts in sync, and DoUnbind detaches the
 * same handlers before disposing every view. The start page can be edited either as text or with a
 * seek bar: a device setting picks which panel is visible, and each input's handler ignores events
 * while its panel is hidden. View events write into the view model or run its commands, and
 * DoViewModel_PropertyChanged pushes changes back, comparing before assigning.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using BooruNav.Droid.Adapters;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;

namespace BooruNav.Droid.Binders
{
	[Preserve(AllMembers = true)]
	internal class SetTagsViewModelBinder : SimpleViewModelBinder<SetTagsViewModel>
	{
		/// <summary>
		/// Properties replayed through the change handler on bind and on enforced update; a
		/// property missing here is only refreshed when the view model raises it.
		/// </summary>
		private static readonly string[] listeningViewModelProperties = new string[] { nameof(SetTagsViewModel.StartFromPage), nameof(SetTagsViewModel.EnterNewTag), nameof(SetTagsViewModel.ThereAreTagsSet) };


		private RelativeLayout rlStartFromPageTextInput;
		private RelativeLayout rlStartFromPageSeekBar;
		private ImageView ivChangeToTextInput;
		private ImageView ivChangeToSeekBar;
		private Button btnZeroPageTextInput;
		private EditText etStartFromPage;
		private SeekBar sbStartFromPage;
		private TextView tvStartFromPageValue;
		private AutoCompleteTextView actvEnterNewTag;
		private Button btnZeroPage;
		private Button btnAdd;
		
		/// <summary>
		/// Internal rather than private, so other types in the assembly can reach it; it is created
		/// in DoBind and disposed in DoUnbind.
		/// </summary>
		internal TagSuggestionsAdapter TagSuggestionsAdapter;

		private TextView tvNoTags;
		private ListView lvCurrentlyUsingTags;
		private Button btnRemoveAll;
		private SetTagsListAdapter setTagsListAdapter;
		
		/// <summary>
		/// Reads the view fields, so it must run after DoBind has assigned them; DoBind calls it
		/// last.
		/// </summary>
		private void OverrideTheme()
		{
			ThemeHelper.ApplyThemeTo(
				activity,
				 new int[] { 2131231121, 2131231101, Resource.Id.iv_change_to_seekbar, Resource.Id.iv_change_to_textinput },
				 null,
				 new SeekBar[] { sbStartFromPage },
				 null, null, null,
				 new EditText[] { etStartFromPage, actvEnterNewTag },
				 null,
				 new Button[] { btnAdd, btnRemoveAll, btnZeroPage, btnZeroPageTextInput },
				 false);
		}

	    #region ViewModelJuggler

	    private protected override void DoBind()
	    {

			

			// The views are looked up first because everything below, including the initial
			// property replay, reads these fields.
			rlStartFromPageTextInput = activity.FindViewById<RelativeLayout>(Resource.Id.rl_pageselect_text);
			rlStartFromPageSeekBar = activity.FindViewById<RelativeLayout>(Resource.Id.rl_pageselect_slider);
			ivChangeToTextInput = activity.FindViewById<ImageView>(Resource.Id.iv_change_to_textinput);
			ivChangeToSeekBar = activity.FindViewById<ImageView>(Resource.Id.iv_change_to_seekbar);
			actvEnterNewTag = activity.FindViewById<AutoCompleteTextView>(Resource.Id.actv_enter_new_tag);
			etStartFromPage = activity.FindViewById<EditText>(Resource.Id.et_start_from_page);
			sbStartFromPage = activity.FindViewById<SeekBar>(Resource.Id.skb_start_from_page);
			tvStartFromPageValue = activity.FindViewById<TextView>(Resource.Id.tv_start_from_value);
			btnZeroPageTextInput = activity.FindViewById<Button>(Resource.Id.btn_zero_page_textinput);
			btnZeroPage = activity.FindViewById<Button>(Resource.Id.btn_zero_page);
			btnAdd = activity.FindViewById<Button>(Resource.Id.btn_add_new_tag);
			tvNoTags = activity.FindViewById<TextView>(Resource.Id.tv_no_tags);
			lvCurrentlyUsingTags = activity.FindViewById<ListView>(2131231186);
			btnRemoveAll = activity.FindViewById<Button>(Resource.Id.btn_remove_all_tags);

			TagSuggestionsAdapter = new TagSuggestionsAdapter(context);
			TagSuggestionsAdapter.BindTo(activity, context, viewModel, this, viewModel.TagSuggestions);
			// A threshold of 1 starts offering suggestions as soon as one character is typed.
			actvEnterNewTag.Threshold = 1;
			actvEnterNewTag.Adapter = TagSuggestionsAdapter;

			setTagsListAdapter = new SetTagsListAdapter();
			setTagsListAdapter.Bind(activity, context, lvCurrentlyUsingTags, viewModel.ViewingTags, viewModel);
			lvCurrentlyUsingTags.Adapter = setTagsListAdapter;

			// Subscribing before the replay means no change raised during setup is missed; the
			// replay then fills the views from the current view model state.
			viewModel.PropertyChanged += ViewModel_PropertyChanged;

			foreach (var viewModelProp in listeningViewModelProperties)
			{
				ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(viewModelProp));
			}

			// The Next action is handled by the EditorAction handlers (focus moves on from the
			// page box, the tag box adds), and NoExtractUi keeps the full-screen editor from
			// replacing the layout in landscape.
			etStartFromPage.ImeOptions = ImeAction.Next | ImeAction.ImeFlagNoExtractUi;
			// The bar runs from 0 to MaxPage - MinPage, and progress p stands for page MinPage +
			// p; for example, MinPage 0 and MaxPage 9 give a bar of 0..9.
			sbStartFromPage.Max = viewModel.MaxPage - viewModel.MinPage;
			actvEnterNewTag.ImeOptions = ImeAction.Next | ImeAction.ImeFlagNoExtractUi;
			PlatformUtils.UI.SetListViewHeightBasedOnItems(lvCurrentlyUsingTags);

			etStartFromPage.EditorAction += EtStartFromPage_EditorAction;
			etStartFromPage.TextChanged += EtStartFromPage_TextChanged;
			sbStartFromPage.ProgressChanged += SbStartFromPage_ProgressChanged;
			ivChangeToTextInput.Click += IvChangeToTextInput_Click;
			ivChangeToSeekBar.Click += IvChangeToSeekBar_Click;
			actvEnterNewTag.EditorAction += ActvEnterNewTag_EditorAction;
			actvEnterNewTag.TextChanged += ActvEnterNewTag_TextChanged;
			actvEnterNewTag.FocusChange += ActvEnterNewTag_FocusChange;
			actvEnterNewTag.ItemClick += ActvEnterNewTag_ItemClick;
			btnZeroPageTextInput.Click += BtnZeroPage_Click;
			btnZeroPage.Click += BtnZeroPage_Click;
			btnAdd.Click += BtnAdd_Click;
			btnRemoveAll.Click += BtnRemoveAll_Click;

			// Null arguments apply the stored slider setting without flipping it; only the icon
			// clicks, which pass real event args, toggle it.
			ToggleSetStartPageInputMode(null, null);
			OverrideTheme();
		}

	    /// <summary>
	    /// Shows exactly one of the two start-page panels, chosen by
	    /// DeviceSettings.UsePagingSlider; a non-null e first inverts that setting, which the input
	    /// handlers also read as their guard.
	    /// </summary>
	    private void ToggleSetStartPageInputMode(object sender, EventArgs e)
	    {
		    if (e != null)
		    {
		        // The flip is skipped when the settings or device settings are missing.
		        if (State.SettingsSet?.DeviceSettings?.UsePagingSlider != null)
		        {
		            State.SettingsSet.DeviceSettings.UsePagingSlider = !State.SettingsSet.DeviceSettings.UsePagingSlider;
		        }
		    }

		    var showSeekBar = State.SettingsSet.DeviceSettings.UsePagingSlider;
	        // Visibility is only assigned when it differs, so a repeated call with the same
	        // setting changes nothing.
	        if (rlStartFromPageTextInput.Visibility != (!showSeekBar ? ViewStates.Visible : ViewStates.Gone))
	        {
	            rlStartFromPageTextInput.Visibility =
	                !showSeekBar ? ViewStates.Visible : ViewStates.Gone;
	        }

		    if (rlStartFromPageSeekBar.Visibility != (showSeekBar ? ViewStates.Visible : ViewStates.Gone))
		    {
		        rlStartFromPageSeekBar.Visibility =
		            showSeekBar ? ViewStates.Visible : ViewStates.Gone;
		    }
		    
	    }

	    private void IvChangeToTextInput_Click(object sender, EventArgs e)
	    {
		    ToggleSetStartPageInputMode(sender, e);
		}

	    private void IvChangeToSeekBar_Click(object sender, EventArgs e)
	    {
	        ToggleSetStartPageInputMode(sender, e);
	    }

	    /// <summary>
	    /// Handlers are detached before the views are disposed so no event can reach a disposed
	    /// view; the fields are then nulled, so the binder must be bound again before further use.
	    /// </summary>
	    private protected override void DoUnbind()
	    {
			base.DoUnbind();

			etStartFromPage.EditorAction -= EtStartFromPage_EditorAction;
			etStartFromPage.TextChanged -= EtStartFromPage_TextChanged;
			sbStartFromPage.ProgressChanged -= SbStartFromPage_ProgressChanged;
			ivChangeToTextInput.Click -= IvChangeToTextInput_Click;
			ivChangeToSeekBar.Click -= IvChangeToSeekBar_Click;
			actvEnterNewTag.EditorAction -= ActvEnterNewTag_EditorAction;
			actvEnterNewTag.TextChanged -= ActvEnterNewTag_TextChanged;
			actvEnterNewTag.FocusChange -= ActvEnterNewTag_FocusChange;
			actvEnterNewTag.ItemClick -= ActvEnterNewTag_ItemClick;
			btnZeroPageTextInput.Click -= BtnZeroPage_Click;
			btnZeroPage.Click -= BtnZeroPage_Click;
			btnAdd.Click -= BtnAdd_Click;
			btnRemoveAll.Click -= BtnRemoveAll_Click;

			viewModel.PropertyChanged -= ViewModel_PropertyChanged;

			GCHelper.DisposeAndSetNull(ref rlStartFromPageTextInput);
			GCHelper.DisposeAndSetNull(ref rlStartFromPageSeekBar);
			GCHelper.DisposeAndSetNull(ref ivChangeToTextInput);
			GCHelper.DisposeAndSetNull(ref ivChangeToSeekBar);
			GCHelper.DisposeAndSetNull(ref actvEnterNewTag);
			GCHelper.DisposeAndSetNull(ref etStartFromPage);
			GCHelper.DisposeAndSetNull(ref sbStartFromPage);
			GCHelper.DisposeAndSetNull(ref tvStartFromPageValue);
			GCHelper.DisposeAndSetNull(ref btnZeroPageTextInput);
			GCHelper.DisposeAndSetNull(ref btnZeroPage);
			GCHelper.DisposeAndSetNull(ref btnAdd);
			GCHelper.DisposeAndSetNull(ref tvNoTags);
			GCHelper.DisposeAndSetNull(ref lvCurrentlyUsingTags);
			GCHelper.DisposeAndSetNull(ref btnRemoveAll);
			GCHelper.DisposeAndSetNull(ref TagSuggestionsAdapter);
			GCHelper.DisposeAndSetNull(ref setTagsListAdapter);
		}

	    private protected override void DoEnforceUpdate()
	    {
		    base.DoEnforceUpdate();

			// Replays the listened properties through the change handler, refreshing all three
			// view groups from current view model values.
			InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
		}

	    private void SbStartFromPage_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
	    {
		    // The seek bar only drives the page while the slider panel is in use, so the hidden
		    // bar, updated from the view model, cannot write back.
		    if (!State.SettingsSet.DeviceSettings.UsePagingSlider) { return; }

			// The comparison avoids re-setting StartFromPage when the progress was itself set from
			// it; for example, MinPage 0 and progress 4 give StartFromPage 4, shown as page 5.
			if (viewModel.StartFromPage != viewModel.MinPage + sbStartFromPage.Progress) { viewModel.StartFromPage = viewModel.MinPage + sbStartFromPage.Progress; }
		}

	    private void EtStartFromPage_TextChanged(object sender, TextChangedEventArgs e)
	    {
		    // The text box shows pages counted from 1 while StartFromPage counts from 0, so "5"
		    // becomes 4; events are ignored while the slider is in use.
		    if (State.SettingsSet.DeviceSettings.UsePagingSlider) { return; }
		    try
		    {
				viewModel.StartFromPage = int.Parse(etStartFromPage.Text) - 1;
		    }
		    catch (OverflowException)
		    {
				// A number outside int range sets 0; any other parse failure, such as empty or
				// non-numeric text, falls to the next catch and leaves StartFromPage as it was.
				viewModel.StartFromPage = 0;
		    }
		    catch (System.Exception) { }
		}

	    private void EtStartFromPage_EditorAction(object sender, TextView.EditorActionEventArgs e)
	    {
		    // Pressing Next in the page box moves focus on to the tag box.
		    if (e.ActionId == ImeAction.Next)
		    {
				actvEnterNewTag.RequestFocus();
		    }
	    }

	    private void ActvEnterNewTag_EditorAction(object sender, TextView.EditorActionEventArgs e)
	    {
		    // Next in the tag box acts like tapping the add button, so a tag can be entered
		    // without leaving the keyboard.
		    if (e.ActionId == ImeAction.Next)
		    {
				btnAdd.CallOnClick();
			}
	    }

	    private void ActvEnterNewTag_TextChanged(object sender, TextChangedEventArgs e)
	    {
			// Keeps EnterNewTag mirroring every edit; the reverse direction is limited in the
			// change handler.
			viewModel.EnterNewTag = actvEnterNewTag.Text;
		}

	    private void ActvEnterNewTag_FocusChange(object sender, View.FocusChangeEventArgs e)
	    {
		    if (e.HasFocus)
		    {
				// Opening the suggestions on focus shows the list without waiting for a new
				// keystroke.
				actvEnterNewTag.ShowDropDown();
			}
	    }

	    private void ActvEnterNewTag_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
	    {
		    // The tapped suggestion is looked up by position in TagSuggestions and passed as the
		    // command parameter; a position past the end gives null.
		    var suggested = viewModel.TagSuggestions.ElementAtOrDefault(e.Position);
			// EnterNewTag is synced first so the command sees the box's current text.
			viewModel.EnterNewTag = actvEnterNewTag.Text;
		    if (viewModel.AddTagCommand.CanExecute(suggested))
		    {
			    viewModel.AddTagCommand.Execute(suggested);
		    }
		}

	    /// <summary>
	    /// Shared by both zero-page buttons, one per input panel.
	    /// </summary>
	    private void BtnZeroPage_Click(object sender, EventArgs e)
	    {
		    if (viewModel.ZeroPageCommand.CanExecute(null))
		    {
				viewModel.ZeroPageCommand.Execute(null);
			}
	    }

	    private void BtnAdd_Click(object sender, EventArgs e)
	    {
			// Refreshed from the box before the command is checked, so the command runs against
			// the text actually typed; the parameter is null here, unlike a suggestion tap.
			viewModel.EnterNewTag = actvEnterNewTag.Text;
		    if (viewModel.AddTagCommand.CanExecute(null))
		    {
				viewModel.AddTagCommand.Execute(null);
			}
	    }

	    private void BtnRemoveAll_Click(object sender, EventArgs e)
	    {
		    if (viewModel.RemoveAllTagsCommand.CanExecute(null))
		    {
				viewModel.RemoveAllTagsCommand.Execute(null);
			}
	    }

	    private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
	    {
	        switch (e.PropertyName)
	        {
	            case nameof(viewModel.ThereAreTagsSet):
	                // With no tags, only the empty message shows; otherwise the list and the
	                // remove-all button show and the message hides.
	                tvNoTags.Visibility = viewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
					lvCurrentlyUsingTags.Visibility = !viewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
					btnRemoveAll.Visibility = !viewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
					break;
	            case nameof(viewModel.StartFromPage):
	                // The page range may change after binding, so the bar's maximum is rebuilt
	                // before progress is set; otherwise progress beyond the old maximum would be
	                // clamped.
	                if (sbStartFromPage.Max != viewModel.MaxPage - viewModel.MinPage)
	                {
	                    sbStartFromPage.Enabled = false;
	                    sbStartFromPage.Max = viewModel.MaxPage - viewModel.MinPage;
	                    sbStartFromPage.Enabled = true;
	                }

	                // Both inputs are updated whichever one is visible; each assignment is guarded
	                // so the TextChanged or ProgressChanged it raises finds matching values. For
	                // example, StartFromPage 4 and MinPage 0 give text "5", progress 4 and label
	                // "5".
	                if (etStartFromPage.Text != (viewModel.StartFromPage + 1).ToString())
	                {
	                    etStartFromPage.Text = (viewModel.StartFromPage + 1).ToString();
	                }

	                if (sbStartFromPage.Progress != viewModel.StartFromPage - viewModel.MinPage)
	                {
	                    sbStartFromPage.Progress = viewModel.StartFromPage - viewModel.MinPage;
	                }
					tvStartFromPageValue.Text = (viewModel.StartFromPage + 1).ToString();


	                break;
	            case nameof(viewModel.EnterNewTag):
	                // Only an empty value is pushed into the box, which lets the view model clear
	                // it; non-empty values are not written back, so text being typed, already
	                // mirrored by TextChanged, is never overwritten.
	                if (actvEnterNewTag.Text != viewModel.EnterNewTag && string.Empty.Equals(viewModel.EnterNewTag))
	                {
	                    actvEnterNewTag.Text = viewModel.EnterNewTag;
	                }

	                break;
	        }
		}
	    #endregion
	}
}
