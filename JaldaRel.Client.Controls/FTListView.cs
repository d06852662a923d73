/*
 * Paints an owner-drawn progress bar inside one column of a list view and supplies the item type
 * that holds each row's progress state. When OwnerDraw is on, each subitem paint checks whether
 * the item is of the companion item type, has its bar flag set and sits in the chosen column. If
 * so, it draws a rounded outline, a gradient fill sized by the item's percentage, and then the
 * cell text. Otherwise it falls back to default drawing. The item's SetProgress overloads write a
 * status string into the second subitem and update the percentage and flag. The setters do not
 * themselves repaint the list.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;


namespace JaldaRel.Client.Controls
{
    [System.Diagnostics.DebuggerStepThrough]
    public class FTListView : System.Windows.Forms.ListView
    {
        /// <summary>
        /// Column that gets the bar; zero is the first column. No range check is made, so an index
        /// matching no column means no bar is ever drawn.
        /// </summary>
        private int progressBarColumnIndex = 0;
        [System.ComponentModel.Category("ProgressBar")]
        public int ProgressBarColumnIndex
        {
            get { return this.progressBarColumnIndex; }
            set { this.progressBarColumnIndex = value; }
        }

        /// <summary>
        /// Passed to SetSigmaBellShape, so the ending colour peaks at 80% of the way down the
        /// vertical gradient, at full strength.
        /// </summary>
        private float effectFocus = 0.80f;
        private float effectScale = 1.0f;

        // 进度条效果变量初始化
        private Size frameInflateSize = new Size(-1, -1);
        /// <summary>
        /// Negative sizes shrink a rectangle on every side when given to Inflate. The frame loses 1
        /// pixel per side and the fill loses 2, so the fill sits inside the outline.
        /// </summary>
        private Size progressBarInflateSize = new Size(-2, -2);

        public FTListView()
            : base()
        {
            // Double buffering cuts flicker when rows repaint often as progress changes.
            DoubleBuffered = true;
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            // Headers are always drawn by the system, even though the list itself is owner-drawn.
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            FTListViewItem item = e.Item as FTListViewItem;

            //子项不是当前列表的项，或当前项不显示进度条，或当前边列标不是进度条的列
            if (!this.OwnerDraw || item == null || !item.ShowProgressBar || e.ColumnIndex != progressBarColumnIndex)
            {
                e.DrawDefault = true;
                base.OnDrawSubItem(e);
                return;
            }

            // 进度条绘制
            e.DrawBackground();

            Rectangle rBounds = e.Bounds;

            // 外框绘制
            using (Pen penFrame = new Pen(item.EndingColor))
            {
                // Example: bounds (10,20,100,18) inflate to (11,21,98,16). The offset then uses
                // the width part (-1) as a vertical shift, giving (11,20,98,16).
                rBounds.Inflate(frameInflateSize);
                rBounds.Offset(0, frameInflateSize.Width);
                GraphicsPath pathFrame = GetGraphicsPath(rBounds);
                if (pathFrame != null)
                {
                    e.Graphics.DrawPath(penFrame, pathFrame);

                    pathFrame.Dispose();
                    pathFrame = null;
                }
            }

            // 实际进度绘制
            rBounds = e.Bounds;
            rBounds.Inflate(progressBarInflateSize);

            // Integer arithmetic truncates. For example, width 96 at value 45 gives 4320/100 = 43
            // pixels. A value of 0 yields 0, and nothing is filled.
            int itemWidth = rBounds.Width * item.ProgressBarValue / 100;

            if (itemWidth > 0)
            {
                // The brush and the path both use the trimmed rectangle, so the gradient spans
                // only the filled part.
                rBounds.Width = itemWidth;
                using (LinearGradientBrush gradientBrush = new LinearGradientBrush(
                    rBounds, item.StartingColor, item.EndingColor, LinearGradientMode.Vertical))
                {
                    gradientBrush.SetSigmaBellShape(this.effectFocus, this.effectScale);

                    GraphicsPath pathGradient = GetGraphicsPath(rBounds);
                    if (pathGradient != null)
                    {
                        e.Graphics.FillPath(gradientBrush, pathGradient);

                        pathGradient.Dispose();
                        pathGradient = null;
                    }
                }
            }

            // Text is drawn last so it lies on top of the bar. EndEllipsis cuts overlong text with
            // an ellipsis.
            e.DrawText(TextFormatFlags.ExpandTabs | TextFormatFlags.EndEllipsis);

            base.OnDrawSubItem(e);
        }

        /// <summary>
        /// Builds a rounded rectangle with 3-pixel corners, tracing the left edge upward and then
        /// going clockwise round arcs and edges. If any GraphicsPath call throws, it returns null
        /// and callers skip that drawing step.
        /// </summary>
        private GraphicsPath GetGraphicsPath(Rectangle r)
        {
            GraphicsPath path = null;
            int arcWidth = 3;
            try
            {
                path = new GraphicsPath(FillMode.Alternate);
                path.AddLine(r.Left, r.Bottom - arcWidth, r.Left, r.Top + arcWidth);
                path.AddArc(r.Left, r.Top, 2 * arcWidth, 2 * arcWidth, 180, 90);
                path.AddLine(r.Left + arcWidth, r.Top, r.Right - arcWidth, r.Top);
                path.AddArc(r.Right - 2 * arcWidth, r.Top, 2 * arcWidth, 2 * arcWidth, 270, 90);
                path.AddLine(r.Right, r.Top + arcWidth, r.Right, r.Bottom - arcWidth);
                path.AddArc(r.Right - 2 * arcWidth, r.Bottom - 2 * arcWidth, 2 * arcWidth, 2 * arcWidth, 0, 90);
                path.AddLine(r.Right - arcWidth, r.Bottom, r.Left + arcWidth, r.Bottom);
                path.AddArc(r.Left, r.Bottom - 2 * arcWidth, 2 * arcWidth, 2 * arcWidth, 90, 90);
            }
            catch
            {
                path = null;
            }

            return path;
        }
    }
    #region FTListViewItem
    [System.Diagnostics.DebuggerStepThrough]
    public class FTListViewItem : System.Windows.Forms.ListViewItem
    {
        private Color startingColor = Color.WhiteSmoke;
        private Color endingColor = Color.LightGreen;

        private int progressBarValue = 0;
        private bool showProgressBar = false;

        [System.ComponentModel.Category("ProgressBar")]
        public int ProgressBarValue
        {
            get { return progressBarValue; }
            set
            {
                // Clamped to the 0–100 range the drawing expects. For example, 150 is stored as
                // 100 and -5 as 0.
                progressBarValue = value;
                if (progressBarValue < 0)
                {
                    progressBarValue = 0;
                }

                if (progressBarValue > 100)
                {
                    progressBarValue = 100;
                }
            }
        }

        [System.ComponentModel.Category("ProgressBar")]
        public bool ShowProgressBar
        {
            get { return showProgressBar; }
            set { this.showProgressBar = value; }
        }

        [System.ComponentModel.Category("ProgressBar")]
        public Color StartingColor
        {
            get { return this.startingColor; }
            set { this.startingColor = value; }
        }

        [System.ComponentModel.Category("ProgressBar")]
        public Color EndingColor
        {
            get { return this.endingColor; }
            set { this.endingColor = value; }
        }

        /// <summary>
        /// Free data slots; the drawing code never reads them.
        /// </summary>
        private object itemData;
        [System.ComponentModel.Category("Data")]
        public object ItemData
        {
            get { return this.itemData; }
            set { this.itemData = value; }
        }

        private object itemDataEx;
        [System.ComponentModel.Category("Data")]
        public object ItemDataEx
        {
            get { return this.itemDataEx; }
            set { this.itemDataEx = value; }
        }

        public FTListViewItem()
            : base()
        {
        }

        public FTListViewItem(string text, int imageIndex)
            : base(text, imageIndex)
        {
        }

        public FTListViewItem(string text, int imageIndex, object itemData, object itemDataEx)
            : base(text, imageIndex)
        {
            this.itemData = itemData;
            this.itemDataEx = itemDataEx;
        }

        /// <summary>
        /// Sets the status text in subitem 1, adding a subitem when the item has only one. It then
        /// hides the bar and resets it to 0. An empty or null status also clears the tooltip.
        /// </summary>
        public void SetProgress(string status)
        {
            if (this.SubItems.Count > 1)
            {
                this.SubItems[1].Text = status;
            }
            else
            {
                this.SubItems.Add(status);
            }

            this.ProgressBarValue = 0;
            this.ShowProgressBar = false;

            if (string.IsNullOrEmpty(status))
            {
                this.ToolTipText = "";
            }
        }

        public void SetProgress(string status, int count, int total)
        {
            try
            {
                // Null becomes empty text before it is stored in the subitem.
                if (status == null) { status = ""; }

                if (this.SubItems.Count > 1)
                {
                    this.SubItems[1].Text = status;
                }
                else
                {
                    this.SubItems.Add(status);
                }

                int percent = 0;
                if (total > 0)
                {
                    // The long cast keeps count*100 from overflowing int. Example: count 3, total
                    // 8 gives 300/8 = 37. A total of zero or below leaves the percentage at 0.
                    percent = (int)((long)count * 100 / total);
                }
                // Counts above the total are capped here. A negative count gives a negative
                // percentage, which the setter raises to 0.
                if (percent > 100) { percent = 100; }

                ProgressBarValue = percent;

                // The bar is shown only once count is positive, so a count of 0 hides it whatever
                // the total.
                ShowProgressBar = count > 0;
            }
            catch { }
        }
    }
    #endregion
}
