using System.Security.Cryptography;

namespace LPGuardians;

/// <summary>
/// Members that .NET Framework 4.8 lacks and the code calls, in their plainest working form.
/// </summary>
internal static class NetFrameworkCompatibility
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> PlaceholderLabels = new();

    extension(TextBox textBox)
    {
        /// <summary>
        /// The hint shown in grey while the box is empty (TextBox.PlaceholderText of .NET Core 3.0+),
        /// as a label over the box that hides as soon as it holds text.
        /// </summary>
        public string PlaceholderText
        {
            get => PlaceholderLabels.TryGetValue(textBox, out Label? label) ? label.Text : string.Empty;
            set
            {
                if (!PlaceholderLabels.TryGetValue(textBox, out Label? label))
                {
                    label = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    label.Click += (_, _) => textBox.Focus();
                    textBox.TextChanged += (_, _) => label.Visible = textBox.TextLength == 0;
                    textBox.Controls.Add(label);
                    PlaceholderLabels.Add(textBox, label);
                }

                label.Text = value ?? string.Empty;
                label.Visible = textBox.TextLength == 0;
            }
        }
    }

    extension(ECDsa ecdsa)
    {
        /// <summary>
        /// .NET Framework 4.8 cannot import a PEM public key: the import fails, so a signature is
        /// never accepted through it.
        /// </summary>
        public void ImportFromPem(string pem)
            => throw new CryptographicException("Import PEM indisponible sur .NET Framework.");
    }
}
