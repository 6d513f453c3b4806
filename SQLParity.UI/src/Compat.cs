using System.Runtime.CompilerServices;

namespace SQLParity.UI;

// Members newer .NET has and .NET Framework 4.8 lacks, as far as the window's lines use them.

public static class TextBoxCompat
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        /// <summary>A grey hint shown in the box while it is empty.</summary>
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                    Hints.Add(box, hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}
