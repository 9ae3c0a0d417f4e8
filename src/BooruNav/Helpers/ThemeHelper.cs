/*
 * Recolors Android widgets with the current theme's colors. Each private property builds a new
 * color filter or ColorStateList from ThemeManager.CurrentTheme every time it is read, so the next
 * ApplyThemeTo call picks up a changed theme. ApplyThemeTo takes optional groups of views, skips
 * groups passed as null, and wraps each group in its own try/catch, so an exception ends only the
 * rest of that group. Edit texts also get their selection handles and cursor recolored, through
 * public setters on Android 10 (Q) and later and through reflection on private TextView and Editor
 * fields on earlier versions.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using System;
using System.Collections.Generic;
using Android.App;
using Java.Lang.Reflect;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.Core.Widget;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Services;
using DalbeNia.Helpers;
using Android.Graphics.Drawables;
using Android.OS;

namespace BooruNav.Helpers
{
    internal static class ThemeHelper
    {
        /// <summary>
        /// SrcIn keeps the icon's shape from its alpha and replaces its colors with the theme's
        /// category icon color.
        /// </summary>
        private static PorterDuffColorFilter categoryIconColorFilter => new PorterDuffColorFilter(ThemeManager.CurrentTheme.CategoryIconColor, PorterDuff.Mode.SrcIn);

        private static ColorStateList monoGrayTintList => ColorStateList.ValueOf(ThemeManager.CurrentTheme.WitheredAccentColor);
        /// <summary>
        /// Grayscale tints: a white/black blend from ColorHelper with its alpha set to 0.7 for seek
        /// bar progress, and the same blend without that alpha change for the thumb.
        /// </summary>
        private static ColorStateList monoMonoTintList => ColorStateList.ValueOf(ColorHelper.SetAlpha(ColorHelper.BlendColors(ThemeManager.CurrentTheme.WhiteColor, ThemeManager.CurrentTheme.BlackColor, 0.25), 0.7));
        private static ColorStateList monoMonoSolidTintList => ColorStateList.ValueOf(ColorHelper.BlendColors(ThemeManager.CurrentTheme.WhiteColor, ThemeManager.CurrentTheme.BlackColor, 0.25));
        /// <summary>
        /// A ColorStateList uses the color of the first state set that matches: unfocused edit
        /// texts get light gray and focused ones the dark withered accent.
        /// </summary>
        private static ColorStateList editTextGrayTintList => new ColorStateList(new int[][] { new int[] { -Android.Resource.Attribute.StateFocused }, new int[] { Android.Resource.Attribute.StateFocused } }, new int[] { (int)Color.LightGray, (int)ThemeManager.CurrentTheme.DarkWitheredAccentColor });
        private static ColorStateList checkboxGrayTintList => new ColorStateList(new int[][] { new int[] { -Android.Resource.Attribute.StateChecked }, new int[] { Android.Resource.Attribute.StateChecked } }, new int[] { (int)Color.LightGray, (int)ThemeManager.CurrentTheme.WitheredAccentColor });
        /// <summary>
        /// Order matters here: checked switches take the accent, unchecked disabled ones gray, and
        /// the empty set at the end matches every remaining state with light gray.
        /// </summary>
        private static ColorStateList switchGrayTintList => new ColorStateList(new int[][] { new int[] { Android.Resource.Attribute.StateChecked }, new int[] { -Android.Resource.Attribute.StateEnabled }, new int[] { } }, new int[] { (int)ThemeManager.CurrentTheme.WitheredAccentColor, (int)Color.Gray, (int)Color.LightGray });
        private static ColorStateList rippleGrayTintList => new ColorStateList(new int[][] { new int[] { } }, new int[] { (int)ThemeManager.CurrentTheme.WitheredAccentColor });

        /// <summary>
        /// One empty state set matches every state, so the given color applies whatever the view's
        /// state.
        /// </summary>
        internal static ColorStateList GetColorStateListFor(Color color) => new ColorStateList(new int[][] { new int[] { } }, new int[] { (int)color });

        /// <summary>
        /// Every argument but activity is optional; only the groups passed are touched, and
        /// grayscale affects only seek bars.
        /// </summary>
        internal static void ApplyThemeTo(Activity activity, IEnumerable<int> imageViewIds = null, IEnumerable<CompoundButton> checkboxes = null, IEnumerable<SeekBar> seekBars = null, IEnumerable<ProgressBar> progressBars = null, IEnumerable<RadioButton> radioButtons = null, IEnumerable<Switch> switches = null, IEnumerable<EditText> editTexts = null, IEnumerable<View> rectangles = null, IEnumerable<Button> buttons = null, bool grayscale = false)
        {
            if (imageViewIds is not null)
            {
                try
                {
                    // Ids are resolved on the activity's view hierarchy before each icon gets the
                    // category filter.
                    foreach (var viewId in imageViewIds)
                        activity.FindViewById<ImageView>(viewId).SetColorFilter(categoryIconColorFilter);
                }
                catch (Exception ex) { }
            }

            if (checkboxes is not null)
            {
                try
                {
                    foreach (var checkbox in checkboxes)
                        CompoundButtonCompat.SetButtonTintList(checkbox, checkboxGrayTintList);
                }
                catch (Exception ex) { }
            }

            if (radioButtons is not null)
            {
                try
                {
                    foreach (var radioButton in radioButtons)
                        CompoundButtonCompat.SetButtonTintList(radioButton, checkboxGrayTintList);
                }
                catch (Exception ex) { }
            }

            if (switches is not null)
            {
                try
                {
                    foreach (var switIch in switches)
                    {
                        // Track and thumb share the same state list, so both follow the checked
                        // and enabled rules.
                        switIch.TrackDrawable.SetTintList(switchGrayTintList);
                        switIch.ThumbDrawable.SetTintList(switchGrayTintList);
                    }
                }
                catch (Exception ex) { }
            }

            if (seekBars is not null)
            {
                try
                {
                    // In grayscale mode progress and secondary progress use the translucent blend
                    // and the thumb the solid one; otherwise progress and thumb use the withered
                    // accent and secondary progress is left as it was.
                    if (grayscale)
                        foreach (var seekBar in seekBars)
                        {
                            seekBar.ProgressTintList = monoMonoTintList;
                            seekBar.SecondaryProgressTintList = monoMonoTintList;
                            ((AbsSeekBar)seekBar).ThumbTintList = monoMonoSolidTintList;
                        }
                    else
                        foreach (var seekBar in seekBars)
                        {
                            seekBar.ProgressTintList = monoGrayTintList;
                            ((AbsSeekBar)seekBar).ThumbTintList = monoGrayTintList;
                        }
                }
                catch (Exception ex) { }
            }

            if (progressBars is not null)
            {
                try
                {
                    foreach (var progressBar in progressBars)
                        progressBar.ProgressTintList = monoGrayTintList;
                }
                catch (Exception ex) { }
            }

            if (editTexts is not null)
            {
                try
                {
                    // The background is tinted by focus state as defined in editTextGrayTintList.
                    foreach (var editText in editTexts)
                        editText.BackgroundTintList = editTextGrayTintList;

                    var color = ThemeManager.CurrentTheme.WitheredAccentColor;
                    foreach (var edit in editTexts)
                    {
                        // Handle geometry: a square of 13 sp with corners of half that size as
                        // radius, drawn inside a 24 sp inset. Example: if SpToPx gives 39 px for
                        // 13 sp, the radius is 19.5 and the center handle is 39 * 12 / 13 = 36 px
                        // wide.
                        int sizeSp = ComplexUnitTypeHelper.SpToPx(activity, 13);
                        float radi = sizeSp / 2f;
                        int inset = ComplexUnitTypeHelper.SpToPx(activity, 24);
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                        {
                            var drw = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new int[] { (int)color, (int)color });
                            drw.SetSize(sizeSp, sizeSp);
                            // Corner radii come as x,y pairs for top-left, top-right, bottom-right
                            // and bottom-left, so the left handle has a square top-right corner,
                            // the right handle below a square top-left corner, and the center
                            // handle is fully rounded.
                            drw.SetCornerRadii(new float[] { radi, radi, 0, 0, radi, radi, radi, radi });
                            // The left handle's inset on its right side, and the right handle's on
                            // its left side, is half the others.
                            edit.TextSelectHandleLeft = new InsetDrawable(drw, inset, inset, inset / 2, inset);

                            var drw2 = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new int[] { (int)color, (int)color });
                            drw2.SetSize(sizeSp, sizeSp);
                            drw2.SetCornerRadii(new float[] { 0, 0, radi, radi, radi, radi, radi, radi });
                            edit.TextSelectHandleRight = new InsetDrawable(drw2, inset / 2, inset, inset, inset);

                            var drw3 = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new int[] { (int)color, (int)color });
                            drw3.SetSize(sizeSp * 12 / 13, sizeSp);
                            drw3.SetCornerRadii(new float[] { radi, radi, radi, radi, radi, radi, radi, radi });
                            edit.TextSelectHandle = new InsetDrawable(drw3, inset, inset, inset, inset);
                        }
                        else
                        {
                            // Before Android 10 there are no handle setters, so the editor object
                            // is read from TextView's private mEditor field, which is made
                            // accessible first.
                            Java.Lang.Reflect.Field editor = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mEditor");
                            if (!editor.Accessible)
                                editor.Accessible = true;
                            Java.Lang.Object editorobj = editor.Get(edit);
                            Java.Lang.Class editcls = editorobj.Class;
                            string[] fieldNames =
                            {
                            "mSelectHandleLeft",
                            "mSelectHandleRight",
                            "mSelectHandleCenter"
                        };
                            string[] drawableFieldNames =
                            {
                            "mTextSelectHandleLeftRes",
                            "mTextSelectHandleRightRes",
                            "mTextSelectHandleRes"
                        };
                            // The two name arrays are parallel: the i-th editor field holds a
                            // handle drawable and the i-th TextView field its resource id, used
                            // when the editor has not created that drawable yet.
                            for (int i = 0; i < fieldNames.Length; i++)
                            {
                                Java.Lang.Reflect.Field handleFieldLeft = editcls.GetDeclaredField(fieldNames[i]);
                                if (!handleFieldLeft.Accessible)
                                    handleFieldLeft.Accessible = true;

                                Drawable hdrw = (Drawable)handleFieldLeft.Get(editorobj);
                                if (hdrw == null)
                                {
                                    Java.Lang.Reflect.Field handleDrawableResLeft = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField(drawableFieldNames[i]);
                                    if (!handleDrawableResLeft.Accessible)
                                        handleDrawableResLeft.Accessible = true;
                                    int handleResLeft = handleDrawableResLeft.GetInt(edit);
                                    hdrw = ContextCompat.GetDrawable(edit.Context, handleResLeft);
                                }
                                if (hdrw != null)
                                {
                                    // Mutate gives this drawable its own state, so the color
                                    // filter does not spread to other drawables loaded from the
                                    // same resource; the tinted copy is written back into the
                                    // editor field.
                                    Drawable orgDrawable = hdrw.Mutate();
                                    orgDrawable.SetColorFilter(color, PorterDuff.Mode.SrcIn);
                                    handleFieldLeft.Set(editorobj, orgDrawable);
                                }
                            }
                        }
                    }

                    // Cursor pass: on Android 10 and later the cursor becomes a solid bar 2 sp
                    // wide and as tall as the text size in pixels.
                    foreach (var edit in editTexts)
                    {
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                        {
                            var drw4 = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new int[] { (int)color, (int)color });
                            drw4.SetSize(ComplexUnitTypeHelper.SpToPx(activity, 2), (int)edit.TextSize);
                            edit.TextCursorDrawable = drw4;
                        }
                        else
                        {
                            // Earlier versions read the cursor's resource id from TextView and the
                            // editor from mEditor, then tint a drawable loaded from that id.
                            Java.Lang.Reflect.Field mCursorDrawableRes = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mCursorDrawableRes");
                            mCursorDrawableRes.Accessible = true;
                            int cursor = mCursorDrawableRes.GetInt(edit);

                            Java.Lang.Reflect.Field editor = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mEditor");
                            editor.Accessible = true;
                            Java.Lang.Object editorObj = editor.Get(edit);
                            Java.Lang.Class editorCls = editorObj.Class;

                            // Android 9 (P) keeps one cursor drawable in mDrawableForCursor; older
                            // versions keep a two-element array in mCursorDrawable, filled here
                            // with two separately mutated copies.
                            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                            {
                                var drawable = ContextCompat.GetDrawable(edit.Context, cursor);
                                drawable.SetColorFilter(color, PorterDuff.Mode.SrcIn);

                                Java.Lang.Reflect.Field mDrawableForCursor = editorCls.GetDeclaredField("mDrawableForCursor");
                                mDrawableForCursor.Accessible = true;

                                mDrawableForCursor.Set(editorObj, drawable);
                            }
                            else
                            {
                                var drawables = new Drawable[2];
                                drawables[0] = ContextCompat.GetDrawable(edit.Context, cursor).Mutate();
                                drawables[1] = ContextCompat.GetDrawable(edit.Context, cursor).Mutate();
                                drawables[0].SetColorFilter(color, PorterDuff.Mode.SrcIn);
                                drawables[1].SetColorFilter(color, PorterDuff.Mode.SrcIn);

                                Java.Lang.Reflect.Field field = editorCls.GetDeclaredField("mCursorDrawable");
                                field.Accessible = true;
                                field.Set(editorObj, drawables);
                            }
                        }
                    }
                }
                catch (Exception ex) { }
            }

            if (rectangles is not null)
            {
                try
                {
                    // Plain views passed as rectangles get a solid accent background.
                    foreach (var rect in rectangles)
                        rect.SetBackgroundColor(ThemeManager.CurrentTheme.WitheredAccentColor);
                }
                catch (Exception ex) { }
            }

            if (buttons is not null)
            {
                try
                {
                    // Each button gets a new single-color tint list in the theme's button color
                    // through ViewCompat.
                    foreach (var button in buttons)
                        ViewCompat.SetBackgroundTintList(button, ColorStateList.ValueOf(ThemeManager.CurrentTheme.ButtonColor));
                }
                catch (Exception ex) { }
            }
        }
    }
}
