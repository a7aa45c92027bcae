/*
 * Shows a modal wallet picker and sends the chosen wallet into the settings editor.
 * ShowWalletSelectorDialog builds a two-column dialog with a read-only notice on the left and a
 * grid of wallet cards on the right. Every card comes from WalletCard. WalletCard tries a
 * shield-framed logo from CreateShieldedWalletLogo, then the plain logo image, then a text glyph.
 * Clicking an available card stores its name and closes the dialog with OK. Only then does
 * OpenWalletSettings run the editor, rebuild the UI and switch to the wallet page.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// The dialog and its child controls are disposed when the method returns, because of the using
    /// declaration. Setting DialogResult on a form shown with ShowDialog closes it.
    /// </summary>
    private void ShowWalletSelectorDialog()
    {
        using var dialog = new Form();
        dialog.Text = "Choisir un wallet | LP Guardians";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.ClientSize = new Size(900, 520);
        dialog.MinimumSize = new Size(820, 480);
        dialog.BackColor = Bg;
        dialog.ForeColor = TextMain;
        dialog.Font = new Font("Segoe UI", 10.5f);
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowInTaskbar = false;

        // The card click lambdas capture this local. It stays null if the user closes the window
        // without picking a card, and the final check then skips the settings step.
        string? selectedWalletName = null;
        // A chosen card records its wallet name and closes the dialog with OK.
        Control CreateWalletCard(string name, string logoFileName, bool available, string badgeText)
            => WalletCard(name, badgeText, available, available ? Accent : TextMuted, logoFileName, (_, _) => { selectedWalletName = name; dialog.DialogResult = DialogResult.OK; });

        TableLayoutPanel root = new();
        root.Dock = DockStyle.Fill;
        root.ColumnCount = 2;
        root.RowCount = 1;
        root.BackColor = Bg;
        root.Padding = new Padding(24);
        // The 42/58 percent split gives the wallet grid on the right more width than the info card
        // on the left.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        dialog.Controls.Add(root);

        Panel infoCard = CardPanel();
        infoCard.Dock = DockStyle.Fill;
        infoCard.Margin = new Padding(0, 0, 16, 0);
        infoCard.Padding = new Padding(24);
        root.Controls.Add(infoCard, 0, 0);

        TableLayoutPanel infoLayout = new();
        infoLayout.Dock = DockStyle.Fill;
        infoLayout.ColumnCount = 1;
        // There are six rows. The first five have fixed heights (58 + 112 + 42 × 3 = 296 px), and
        // the last row takes the remaining height.
        infoLayout.RowCount = 6;
        infoLayout.BackColor = Panel;
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        infoCard.Controls.Add(infoLayout);

        infoLayout.Controls.Add(new Label
        {
            Text = "Connexion en lecture seule",
            Dock = DockStyle.Fill,
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 19f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        infoLayout.Controls.Add(new Label
        {
            Text = "Choisissez le wallet que vous utilisez. LP Guardians vous demandera ensuite uniquement son adresse publique EVM afin de lire les positions et balances publiques.",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5f),
            TextAlign = ContentAlignment.TopLeft
        }, 0, 1);

        infoLayout.Controls.Add(new Label
        {
            Text = "✓  Aucune seed phrase",
            Dock = DockStyle.Fill,
            ForeColor = Accent,
            Font = new Font("Segoe UI Semibold", 11f),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 2);

        infoLayout.Controls.Add(new Label
        {
            Text = "✓  Aucune clé privée",
            Dock = DockStyle.Fill,
            ForeColor = Accent,
            Font = new Font("Segoe UI Semibold", 11f),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 3);

        infoLayout.Controls.Add(new Label
        {
            Text = "✓  Aucune signature ni transaction",
            Dock = DockStyle.Fill,
            ForeColor = Accent,
            Font = new Font("Segoe UI Semibold", 11f),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 4);

        // This label sits in the stretching last row and is bottom-aligned, so it rests at the
        // bottom of the info card.
        infoLayout.Controls.Add(new Label
        {
            Text = "Vos fonds restent dans votre wallet. LP Guardians ne peut ni les déplacer ni signer à votre place.",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5f),
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 5);

        TableLayoutPanel right = new();
        right.Dock = DockStyle.Fill;
        right.ColumnCount = 1;
        right.RowCount = 2;
        right.BackColor = Bg;
        right.Padding = new Padding(8, 0, 0, 0);
        // A fixed 72 px row holds the header labels, placed by absolute position at y = 2 and y =
        // 39, and the grid fills the rest.
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(right, 1, 0);

        Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
        header.Controls.Add(new Label
        {
            Text = "Choisir un wallet",
            AutoSize = true,
            Location = new Point(0, 2),
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold)
        });
        header.Controls.Add(new Label
        {
            Text = "Sélectionnez un wallet disponible pour configurer son adresse publique.",
            AutoSize = true,
            Location = new Point(2, 39),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5f)
        });
        right.Controls.Add(header, 0, 0);

        // Two 50% columns and four 25% rows make eight cells, which the eight cards below fill
        // exactly.
        TableLayoutPanel grid = new();
        grid.Dock = DockStyle.Fill;
        grid.ColumnCount = 2;
        grid.RowCount = 4;
        grid.BackColor = Bg;
        grid.Padding = new Padding(0);
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < 4; i++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        }
        right.Controls.Add(grid, 0, 1);

        grid.Controls.Add(CreateWalletCard("Rabby", "rabby.png", true, "ADRESSE PUBLIQUE"), 0, 0);
        grid.Controls.Add(CreateWalletCard("MetaMask", "metamask.png", true, "ADRESSE PUBLIQUE"), 1, 0);
        grid.Controls.Add(CreateWalletCard("Coinbase Wallet", "coinbase-wallet.png", true, "ADRESSE PUBLIQUE"), 0, 1);
        grid.Controls.Add(CreateWalletCard("Trust Wallet", "trust-wallet.png", true, "ADRESSE PUBLIQUE"), 1, 1);
        grid.Controls.Add(CreateWalletCard("Ledger", "ledger.png", true, "ADRESSE PUBLIQUE"), 0, 2);
        grid.Controls.Add(CreateWalletCard("Trezor", "trezor.png", true, "ADRESSE PUBLIQUE"), 1, 2);
        // WalletConnect is passed as unavailable, so it gets a plain CardPanel, muted colours and
        // no click handlers, and clicking it does nothing.
        grid.Controls.Add(CreateWalletCard("WalletConnect", "walletconnect.png", false, "INTÉGRATION À VENIR"), 0, 3);
        // The empty logo file name makes WalletCard skip the image and fall back to a label. The
        // badge text "AJOUTER UN WALLET" selects the "＋" glyph for that label. Clicking the card
        // records "Ajouter un wallet" as the wallet name.
        grid.Controls.Add(CreateWalletCard("Ajouter un wallet", "", true, "AJOUTER UN WALLET"), 1, 3);

        // Settings open only when the dialog closes with OK and a non-blank wallet name was
        // recorded, then the wallet page is rebuilt. Closing or cancelling does nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(selectedWalletName))
        {
            // The null-forgiving operator only quiets the compiler; the IsNullOrWhiteSpace check
            // above already rules out null.
            OpenWalletSettings(selectedWalletName!);
        }
    }

    /// <summary>
    /// Composites the wallet logo under a shield overlay in a transparent square bitmap of size ×
    /// size pixels. It returns null for a blank file name, a size of zero or less, a missing file
    /// or any load or draw error, so every caller needs its own fallback. The caller owns the
    /// returned bitmap.
    /// </summary>
    private static Bitmap? CreateShieldedWalletLogo(string logoFileName, int size)
    {
        if (string.IsNullOrWhiteSpace(logoFileName) || size <= 0) return null;

        string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Wallets", logoFileName);
        string shieldPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "LPGuardians_WalletShield.png");
        if (!File.Exists(logoPath) || !File.Exists(shieldPath)) return null;

        try
        {
            using FileStream logoStream = File.OpenRead(logoPath);
            using Image walletImage = Image.FromStream(logoStream);
            using FileStream shieldStream = File.OpenRead(shieldPath);
            using Image shieldImage = Image.FromStream(shieldStream);

            // 32-bit ARGB format with a transparent clear keeps the area outside the shield
            // see-through.
            Bitmap shielded = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(shielded);
            g.Clear(Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            bool trezorLogo = string.Equals(logoFileName, "trezor.png", StringComparison.OrdinalIgnoreCase);
            // Trezor gets a smaller logo so its green disc fits inside the shield. At size 82 the
            // default gives round(39.36) = 39 and Trezor gives round(32.8) = 33. The floor of 18
            // applies at small sizes: at 30, 14.4 rounds to 14 and becomes 18.
            int logoSize = trezorLogo ? Math.Max(18, (int)Math.Round(size * 0.40)) : Math.Max(18, (int)Math.Round(size * 0.48));
            int logoX = (size - logoSize) / 2;
            // The logo is centred, then lifted by size / 32. At size 82 with the default logo, x =
            // (82 − 39) / 2 = 21 and y = 21 − 2 = 19.
            int logoY = (size - logoSize) / 2 - Math.Max(0, size / 32);
            if (trezorLogo)
            {
                using SolidBrush trezorGreen = new SolidBrush(Color.FromArgb(45, 220, 90));
                // The disc extends 7 px past the logo on every side. It is drawn before the logo
                // so that the logo appears on top of it.
                g.FillEllipse(trezorGreen, logoX - 7, logoY - 7, logoSize + 14, logoSize + 14);
            }
            g.DrawImage(walletImage, new Rectangle(logoX, logoY, logoSize, logoSize));
            // The shield is drawn last and over the full square, so it frames the logo and the
            // disc.
            g.DrawImage(shieldImage, new Rectangle(0, 0, size, size));
            return shielded;
        }
        catch
        {
            // Any exception while loading or drawing is swallowed, and the caller falls back to
            // another image.
            return null;
        }
    }

    /// <summary>
    /// Builds the same card as the dialog, but clicking it opens settings directly instead of
    /// returning a choice through a dialog.
    /// </summary>
    private void AddWalletCard(TableLayoutPanel host, int column, int row, string name, string badgeText, bool available, Color accent, string logoFileName)
        => host.Controls.Add(WalletCard(name, badgeText, available, accent, logoFileName, (_, _) => OpenWalletSettings(name)), column, row);

    /// <summary>
    /// An available card is a SelectableWalletCardPanel with a hand cursor and the click handler.
    /// An unavailable card is a plain CardPanel with muted colours and no handlers.
    /// </summary>
    private Control WalletCard(string name, string badgeText, bool available, Color accent, string logoFileName, EventHandler openSettings)
    {
        Control card = available ? new Controls.SelectableWalletCardPanel { BackColor = Panel, Dock = DockStyle.Fill } : CardPanel();
        card.Margin = new Padding(6);
        card.Padding = new Padding(14);
        card.Cursor = available ? Cursors.Hand : Cursors.Default;
        card.AccessibleName = available ? name + " - adresse publique disponible" : name + " - intégration à venir";
        card.AccessibleDescription = available ? "Ouvre les réglages de cette adresse publique en lecture seule." : "Cette intégration Wallet n’est pas encore disponible.";

        Panel logoHost = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.Transparent };
        string logoPath = string.IsNullOrWhiteSpace(logoFileName)
            ? string.Empty
            : Path.Combine(AppContext.BaseDirectory, "Assets", "Wallets", logoFileName);
        // File.Exists returns false for the empty path, so a blank logo name goes straight to the
        // text fallback.
        if (File.Exists(logoPath))
        {
            PictureBox logo = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            try
            {
                using FileStream logoStream = File.OpenRead(logoPath);
                using Image walletImage = Image.FromStream(logoStream);
                // The 82 px shielded composite is tried first. Failing that, the image is copied
                // into a new Bitmap, because an Image from Image.FromStream needs its stream open
                // and that stream is closed when this block ends.
                logo.Image = CreateShieldedWalletLogo(logoFileName, 82) ?? new Bitmap(walletImage);
                logoHost.Controls.Add(logo);
            }
            catch
            {
                // On failure the PictureBox is disposed and never added, so the count check below
                // shows the text glyph instead.
                logo.Dispose();
            }
        }

        // The glyph is "＋" for the add-wallet badge, "W" for other available cards and "•" for
        // unavailable ones.
        if (logoHost.Controls.Count == 0)
        {
            logoHost.Controls.Add(new Label
            {
                Text = string.Equals(badgeText, "AJOUTER UN WALLET", StringComparison.OrdinalIgnoreCase) ? "＋" : (available ? "W" : "•"),
                Dock = DockStyle.Fill,
                ForeColor = available ? accent : TextMuted,
                Font = new Font("Segoe UI Semibold", 24f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            });
        }
        card.Controls.Add(logoHost);

        Label title = new Label
        {
            Text = name,
            Dock = DockStyle.Top,
            Height = 30,
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        card.Controls.Add(title);

        Label badge = new Label
        {
            Text = badgeText,
            Dock = DockStyle.Bottom,
            Height = 24,
            ForeColor = available ? accent : TextMuted,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        card.Controls.Add(badge);

        // A child control's Click does not raise the parent's Click. The handler is therefore
        // attached to the card, the logo host, both labels and each control inside the logo host,
        // so a click anywhere on the card counts.
        if (available)
        {
            card.Click += openSettings;
            logoHost.Click += openSettings;
            title.Click += openSettings;
            badge.Click += openSettings;
            // This loop reaches the PictureBox or the fallback label, whichever was added to
            // logoHost.
            foreach (Control nested in logoHost.Controls)
            {
                nested.Click += openSettings;
            }
        }

        return card;
    }

    private void OpenWalletSettings(string walletName)
    {
        // A deliberate click on a supported wallet opens that wallet's configuration page.
        // No private key, seed phrase, WalletConnect session or signature is used.
        ShowGlobalSettingsEditor(walletName);
        // BuildUi and ShowPage run after the editor call and in this order, so whatever BuildUi
        // sets up is in place when the wallet page is selected.
        BuildUi();
        ShowPage("wallet");
    }
}
