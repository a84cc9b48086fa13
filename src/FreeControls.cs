/*
 * Custom WinForms controls that paint themselves from FreeTheme colours and fonts. FreeButton and
 * FreeRoundedPanel share one path builder, CreateRoundedRectanglePath, which clamps the corner
 * size to the bounds. FreeInputField wraps a borderless TextBox and a placeholder Label, lays both
 * out beside a drawn icon, and turns the Enter key into its EnterPressed event. FreeWordMark
 * shrinks its font until the brand title from VaProfileManager.Current fits its client area. Each
 * painter first clears to its parent's back colour, so the area outside the rounded shape blends
 * into the parent.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvneRio
{
    /// <summary>
    /// A flat button drawn from its flags: filled with the accent, outlined, or red for danger.
    /// </summary>
    public class FreeButton : Button
    {
        public bool AccentButton { get; set; }

        public bool OutlineButton { get; set; }

        public bool DangerButton { get; set; }

        public FreeButtonGlyph Glyph { get; set; }

        public FreeButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Font = FreeTheme.Bold(9.5F);
            ForeColor = FreeTheme.Text;
            Cursor = Cursors.Hand;
            // UserPaint makes OnPaint below replace the default Button rendering entirely, and
            // double buffering keeps the full clear-and-redraw from flickering.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The flags are checked in order, so Accent wins over Danger and Danger over Outline.
            // An outline button keeps the default border colour and only changes its fill.
            Color fill = FreeTheme.PanelAlt;
            Color border = FreeTheme.Border;
            if (AccentButton)
            {
                fill = FreeTheme.Accent;
                border = FreeTheme.Accent;
            }
            else if (DangerButton)
            {
                fill = Color.FromArgb(170, 32, 38);
                border = fill;
            }
            else if (OutlineButton)
            {
                // Filling with the parent's back colour leaves only the border visible.
                fill = Parent != null ? Parent.BackColor : FreeTheme.Background;
            }

            if (!Enabled)
            {
                // Halves each colour channel and keeps alpha, so the danger red (170, 32, 38)
                // becomes (85, 16, 19) when disabled.
                fill = Color.FromArgb(fill.A, fill.R / 2, fill.G / 2, fill.B / 2);
            }

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(Parent != null ? Parent.BackColor : FreeTheme.Background);
            // Width - 1 and Height - 1 keep the one-pixel border inside the control's own pixels.
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = FreeRoundedPanel.CreateRoundedRectanglePath(bounds, 6))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }

            Color textColor = Enabled ? FreeTheme.Text : FreeTheme.Muted;
            Size textSize = TextRenderer.MeasureText(Text, Font);
            // Centres the text horizontally: a 120-pixel button with 60-pixel text gives textLeft
            // 30.
            int textLeft = (Width - textSize.Width) / 2;
            if (Glyph == FreeButtonGlyph.Connection)
            {
                // Moves the text 12 pixels right and draws the glyph 24 pixels left of the new
                // start. With textLeft 30 the text starts at 42, and the glyph is two 8-pixel
                // circles at x 18 and 28 joined by a line from 24 to 30, centred on the button's
                // middle row.
                textLeft += 12;
                int x = textLeft - 24;
                int y = Height / 2;
                using (Pen pen = new Pen(textColor, 1.6F))
                {
                    e.Graphics.DrawEllipse(pen, x, y - 4, 8, 8);
                    e.Graphics.DrawEllipse(pen, x + 10, y - 4, 8, 8);
                    e.Graphics.DrawLine(pen, x + 6, y, x + 12, y);
                }
            }

            TextRenderer.DrawText(e.Graphics, Text, Font, new Point(textLeft, (Height - textSize.Height) / 2), textColor);
        }
    }

    /// <summary>
    /// A text field with an icon at its left and a placeholder shown while it is empty.
    /// </summary>
    public class FreeInputField : UserControl
    {
        /// <summary>
        /// The inner box owns the text; Text, UseSystemPasswordChar and the Enter handling all go
        /// through it.
        /// </summary>
        private readonly TextBox textBox;
        private readonly Label placeholderLabel;
        private FreeInputIcon icon;

        public event EventHandler EnterPressed;

        public FreeInputField()
        {
            // This colour is copied into the box and the label once, here, so a later BackColor
            // change on the field does not reach them.
            BackColor = Color.FromArgb(12, 14, 18);
            ForeColor = FreeTheme.Text;

            textBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = BackColor,
                ForeColor = FreeTheme.Text
            };
            textBox.TextChanged += (sender, e) => UpdatePlaceholder();
            textBox.KeyDown += TextBox_KeyDown;

            // Added before the box, the label sits above it in z-order over the same bounds, so it
            // covers the box while the text is empty.
            placeholderLabel = new Label
            {
                AutoSize = false,
                BackColor = BackColor,
                ForeColor = FreeTheme.Muted
            };
            // Clicks land on the overlying label, so the label forwards focus to the box beneath
            // it.
            placeholderLabel.Click += (sender, e) => textBox.Focus();

            Controls.Add(placeholderLabel);
            Controls.Add(textBox);
        }

        /// <summary>
        /// Setting Text writes the inner box, which raises its TextChanged and so updates the
        /// placeholder.
        /// </summary>
        public override string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        public string Placeholder
        {
            get { return placeholderLabel.Text; }
            set { placeholderLabel.Text = value; }
        }

        public FreeInputIcon Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                // The text's left edge depends on whether an icon is shown, so the layout is
                // redone before repainting.
                LayoutInner();
                Invalidate();
            }
        }

        public bool UseSystemPasswordChar
        {
            get { return textBox.UseSystemPasswordChar; }
            set { textBox.UseSystemPasswordChar = value; }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Marks the key as fully handled so the box does no further processing of Enter; only
            // the event is raised.
            e.SuppressKeyPress = true;
            // Copies the handler to a local first so the null check and the call use the same
            // delegate.
            EventHandler handler = EnterPressed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void UpdatePlaceholder()
        {
            placeholderLabel.Visible = textBox.TextLength == 0;
        }

        private void LayoutInner()
        {
            // Without an icon the text starts at 10; with one it starts at 36, clearing the
            // 14-pixel icon drawn at x 12. For a 200-pixel field with an icon, the width is 200 -
            // 36 - 10 = 154, and Math.Max keeps it at least 1 on very narrow fields.
            int left = icon == FreeInputIcon.None ? 10 : 36;
            int width = Math.Max(1, Width - left - 10);
            // Centres the single-line box vertically at its own height, and the label copies these
            // bounds so the placeholder sits exactly where typed text would.
            textBox.SetBounds(left, (Height - textBox.Height) / 2, width, textBox.Height);
            placeholderLabel.SetBounds(left, textBox.Top, width, textBox.Height);
            UpdatePlaceholder();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Runs on every layout pass, including resizes, so the inner controls track the
            // field's size.
            LayoutInner();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen border = new Pen(FreeTheme.Border))
            {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }

            int x = 12;
            // Every icon fits a 14-by-14 box at x 12, centred vertically. FreeInputIcon.None
            // matches no case, so nothing is drawn.
            int y = Height / 2 - 7;
            using (Pen pen = new Pen(FreeTheme.Muted, 1.4F))
            {
                switch (icon)
                {
                    case FreeInputIcon.Globe:
                        e.Graphics.DrawEllipse(pen, x, y, 14, 14);
                        e.Graphics.DrawEllipse(pen, x + 4, y, 6, 14);
                        e.Graphics.DrawLine(pen, x, y + 7, x + 14, y + 7);
                        break;
                    case FreeInputIcon.User:
                        e.Graphics.DrawEllipse(pen, x + 4, y, 6, 6);
                        e.Graphics.DrawArc(pen, x, y + 7, 14, 14, 180, 180);
                        break;
                    case FreeInputIcon.Lock:
                        e.Graphics.DrawArc(pen, x + 3, y, 8, 10, 180, 180);
                        e.Graphics.DrawRectangle(pen, x + 1, y + 5, 12, 9);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A panel with a rounded border, an optional soft top highlight and an accent bar at its left.
    /// </summary>
    public class FreeRoundedPanel : Panel
    {
        public Color BorderColor { get; set; }

        public int CornerRadius { get; set; }

        public bool SoftHighlight { get; set; }

        public bool AccentLeftBorder { get; set; }

        public FreeRoundedPanel()
        {
            BorderColor = FreeTheme.Border;
            CornerRadius = 10;
            DoubleBuffered = true;
            // The rounded path depends on the size, so a resize must repaint the whole panel, not
            // just newly exposed parts.
            ResizeRedraw = true;
        }

        public static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The diameter is twice the radius, clamped to the shorter side and to at least 1. For
            // 100-by-15 bounds with radius 10 that gives min(20, 15) = 15, so a thin panel gets
            // fully round ends instead of overlapping arcs. The four quarter arcs run clockwise
            // from the top-left, and CloseFigure adds the straight edges between them; the caller
            // disposes the returned path.
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing to the parent's colour hides the corners that lie outside the rounded path.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : FreeTheme.Background);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = CreateRoundedRectanglePath(bounds, CornerRadius))
            using (SolidBrush fill = new SolidBrush(BackColor))
            using (Pen border = new Pen(BorderColor))
            {
                e.Graphics.FillPath(fill, path);
                if (SoftHighlight)
                {
                    using (Pen highlight = new Pen(Color.FromArgb(24, 255, 255, 255)))
                    {
                        // A faint white line, alpha 24, along the top edge, inset by CornerRadius
                        // at both ends to stay off the curved corners.
                        e.Graphics.DrawLine(highlight, CornerRadius, 1, Width - CornerRadius, 1);
                    }
                }

                if (AccentLeftBorder)
                {
                    using (SolidBrush accent = new SolidBrush(FreeTheme.Accent))
                    {
                        // A 4-pixel bar on the left, running between the corner arcs. A 60-pixel
                        // panel with radius 10 gets a 40-pixel bar from y 10; Math.Max stops a
                        // short panel from producing a negative height.
                        e.Graphics.FillRectangle(accent, 0, CornerRadius, 4, Math.Max(0, Height - CornerRadius * 2));
                    }
                }

                // The border is drawn last so it lies over the fill, the highlight and the bar
                // edges.
                e.Graphics.DrawPath(border, path);
            }
        }
    }

    /// <summary>
    /// Paints the active airline's brand title in the theme's text colour.
    /// </summary>
    public class FreeWordMark : Control
    {
        public bool Centered { get; set; }

        public float FontSize { get; set; }

        public FreeWordMark()
        {
            FontSize = 12F;
            // SupportsTransparentBackColor must be set before BackColor becomes Transparent, or
            // WinForms rejects that colour with an exception.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The title is read on every paint, so a profile change shows at the next repaint.
            string title = VaProfileManager.Current.GetBrandTitle();
            float size = FontSize;
            // Steps down from FontSize by 0.5 points until the measured title fits both the width
            // and the height. With FontSize 12, if 12 is too wide and 11.5 fits, the title is
            // drawn at 11.5. At 1 point the loop stops even if the title still does not fit, and a
            // FontSize of 1 or less skips it.
            while (size > 1F)
            {
                using (Font trial = FreeTheme.Bold(size))
                {
                    SizeF measured = e.Graphics.MeasureString(title, trial);
                    if (measured.Width <= ClientSize.Width && measured.Height <= ClientSize.Height)
                        break;
                }

                size -= 0.5F;
            }

            using (Font font = FreeTheme.Bold(size))
            using (SolidBrush brush = new SolidBrush(FreeTheme.Text))
            using (StringFormat format = new StringFormat())
            {
                // Centered affects only the horizontal placement; the text is always centred
                // vertically.
                format.Alignment = Centered ? StringAlignment.Center : StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                e.Graphics.DrawString(title, font, brush, ClientRectangle, format);
            }
        }
    }

    /// <summary>
    /// A double-buffered panel painted in the theme's background.
    /// </summary>
    public class FreeBackgroundPanel : Panel
    {
        public FreeBackgroundPanel()
        {
            // Double buffering here removes flicker when the panel and its children repaint.
            DoubleBuffered = true;
            BackColor = FreeTheme.Background;
        }
    }
}
