/*
 * Central dark palette, font factories and style helpers that give Windows Forms controls one
 * shared look. Colours are fixed RGB values, and Muted is the same colour as MutedText. Each Style
 * method sets flat appearance, colours and font on the control it is given, and returns without
 * changing anything when given null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvneRio
{
    public static class FreeTheme
    {
        public static readonly Color Background = Color.FromArgb(11, 13, 15);
        public static readonly Color Panel = Color.FromArgb(18, 21, 24);
        public static readonly Color PanelAlt = Color.FromArgb(24, 28, 32);
        public static readonly Color Border = Color.FromArgb(45, 50, 56);
        public static readonly Color Text = Color.FromArgb(235, 238, 240);
        public static readonly Color MutedText = Color.FromArgb(150, 155, 160);
        public static readonly Color Muted = MutedText;
        public static readonly Color Green = Color.FromArgb(66, 210, 88);
        public static readonly Color Warning = Color.FromArgb(255, 190, 70);
        /// <summary>
        /// Accent is a property, so each read builds the colour again instead of reading a stored
        /// field.
        /// </summary>
        public static Color Accent => Color.FromArgb(237, 28, 36);

        /// <summary>
        /// Each call creates a new Font instance. Nothing here disposes it, so the caller or the
        /// control it is assigned to holds it.
        /// </summary>
        public static Font Regular(float size)
        {
            return new Font("Segoe UI", size, FontStyle.Regular);
        }

        public static Font Bold(float size)
        {
            return new Font("Segoe UI", size, FontStyle.Bold);
        }

        public static void StyleButton(Button button, bool accent)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            // With accent true, both fill and border use the accent colour. Otherwise the button
            // gets the PanelAlt fill with the standard border.
            button.FlatAppearance.BorderColor = accent ? Accent : Border;
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = accent ? Accent : PanelAlt;
            button.ForeColor = Text;
            button.Font = Bold(9F);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// StyleTextBox uses a monospaced Consolas font at 9 pt, while StyleInput uses the regular
        /// UI font at 10 pt on a slightly different background.
        /// </summary>
        public static void StyleTextBox(TextBox box)
        {
            if (box == null)
            {
                return;
            }

            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Color.FromArgb(9, 11, 13);
            box.ForeColor = Text;
            box.Font = new Font("Consolas", 9F, FontStyle.Regular);
        }

        public static void StyleInput(TextBox textBox)
        {
            if (textBox == null)
            {
                return;
            }

            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.BackColor = Color.FromArgb(12, 14, 18);
            textBox.ForeColor = FreeTheme.Text;
            textBox.Font = FreeTheme.Regular(10F);
        }

        public static void StyleComboBox(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }

            // DropDownList limits the box to its item list, so the user cannot type free text.
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.FlatStyle = FlatStyle.Flat;
            comboBox.BackColor = Color.FromArgb(12, 14, 18);
            comboBox.ForeColor = Text;
            comboBox.Font = Regular(10F);
        }

        public static void StyleLabel(Label label, bool muted)
        {
            if (label == null)
            {
                return;
            }

            label.ForeColor = muted ? FreeTheme.MutedText : FreeTheme.Text;
            // Muted labels use the muted colour in regular weight. All other labels are bold in
            // the main text colour.
            label.Font = new Font("Segoe UI", 9F, muted ? FontStyle.Regular : FontStyle.Bold);
        }
    }
}
