/*
 * Grid layout manager that sets its number of columns from the available space divided by a fixed
 * column width in pixels, so the column count follows the view's size. The constructors start the
 * base grid with one span and store a checked column width. OnLayoutChildren recomputes the span
 * count before each layout pass in which the width setting changed or the view's width or height
 * differs from the last computed pass. It then hands off to the normal grid layout.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using AndroidX.RecyclerView.Widget;
using static AndroidX.RecyclerView.Widget.RecyclerView;

namespace BooruNav.Droid.LayoutManagers
{
    [Register("boorunav.Droid.LayoutManagers.GridAutofitLayoutManager")]
    public class GridAutofitLayoutManager : GridLayoutManager
    {
        /// <summary>
        /// Constructor used when wrapping an existing Java instance; columnWidth stays 0 here, so
        /// spans are never recomputed until ColumnWidth is set to a positive value.
        /// </summary>
        public GridAutofitLayoutManager (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        public GridAutofitLayoutManager(Context context, int columnWidth) : base(context, 1)
        {
            // Initially set spanCount to 1, will be changed automatically later.
            ColumnWidth = checkedColumnWidth(context, columnWidth);
        }

        public GridAutofitLayoutManager(Context context, int columnWidth, int orientation, bool reverseLayout) : base(context, 1, orientation, reverseLayout)
        {
            // Initially set spanCount to 1, will be changed automatically later.
            ColumnWidth = checkedColumnWidth(context, columnWidth);
        }

        /// <summary>
        /// Replaces a zero or negative width with 48dp in pixels; for example, density 2.0 gives 96
        /// px, and the float result is truncated by the cast.
        /// </summary>
        private int checkedColumnWidth(Context context, int columnWidth)
        {
            if (columnWidth <= 0)
            {
                // Default tile width is 48dp
                columnWidth = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 48, context.Resources.DisplayMetrics);
            }

            return columnWidth;
        }

        private int columnWidth;
        /// <summary>
        /// Starts true so the first layout pass with a nonzero size computes the span count.
        /// </summary>
        private bool columnWidthChanged = true;
        private int lastWidth;
        private int lastHeight;

        public int ColumnWidth
        {
            get
            {
                return this.columnWidth;
            }
            set
            {
                // Non-positive or unchanged values are ignored, so an unchanged width does not
                // force another span computation.
                if (value > 0 && value != this.columnWidth)
                {
                    this.columnWidth = value;
                    this.columnWidthChanged = true;
                }
            }
        }

        public override void OnLayoutChildren(RecyclerView.Recycler recycler, RecyclerView.State state)
        {
            int width = Width;
            int height = Height;

            // Spans are recomputed after a column width change or when the view is resized.
            // A zero width or height waits for a later layout.
            if ((this.columnWidthChanged || width != this.lastWidth || height != this.lastHeight) && this.columnWidth > 0 && width > 0 && height > 0)
            {
                int totalSpace;
                if (Orientation == Vertical)
                {
                    totalSpace = width - PaddingRight - PaddingLeft;
                }
                else
                {
                    totalSpace = height - PaddingTop - PaddingBottom;
                }
                // Uses width in vertical mode and height otherwise, minus padding: 1080 wide with
                // 16 px padding each side and 300 px columns gives 1048 / 300 = 3 spans. Max keeps
                // at least one span when the space is narrower than a column or negative.
                var spanCount = Math.Max(1, totalSpace / this.columnWidth);

                this.SpanCount = spanCount;
                this.columnWidthChanged = false;
                // The size is stored only after a real computation, so passes skipped for a zero
                // size are retried later.
                this.lastWidth = width;
                this.lastHeight = height;
            }

            base.OnLayoutChildren(recycler, state);
        }
    }
}
