/*
 * Builds the screen shown when no LP position is detected, as one control tree that the caller
 * must place itself. A one-column table stacks four cards from top to bottom: a title with an
 * explanation, a non-custody notice, an action card with two navigation buttons and a simulation
 * badge, and a help line. The only input, sourcePage, picks the title text. The buttons hand
 * control to ShowPage with a page key, so the page keeps no state of its own.
 */
namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns an unattached root panel. The colours Bg, Panel, Panel2, Accent, TextMain, TextMuted
    /// and Warning are read from the rest of the form.
    /// </summary>
    private Control BuildNoPositionStartPage(string sourcePage)
    {
        Panel root = new() { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(28, 22, 28, 28) };
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Bg };
        // The first three rows are fixed at 88, 126 and 214 pixels for the hero, safety and action
        // cards. The fourth row is a percentage row that takes whatever height remains, so the
        // help text area grows or shrinks with the window.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 214F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.Controls.Add(layout);

        // Hero
        Panel hero = new() { Dock = DockStyle.Fill, BackColor = Bg };
        // The title is chosen by exact, case-sensitive match, so "analyses" gives Analyses. A null
        // or unknown key falls through to the welcome text.
        hero.Controls.Add(new Label
        {
            Text = sourcePage == "positions" ? "Positions"
                : sourcePage == "analyses" ? "Analyses"
                : sourcePage == "rebalancing" ? "Laboratoire de rééquilibrage"
                : "Bienvenue dans LP Guardians",
            AutoSize = true,
            Location = new Point(0, 4),
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold)
        });
        hero.Controls.Add(new Label
        {
            Text = "Aucune position LP n'est détectée. Choisissez simplement votre situation : Guardian vous indiquera la prochaine étape.",
            AutoSize = true,
            Location = new Point(3, 46),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        });
        layout.Controls.Add(hero, 0, 0);

        // Non-custody card
        Panel safety = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Panel,
            Padding = new Padding(20),
            Margin = new Padding(0, 8, 0, 10)
        };
        safety.Controls.Add(new Label
        {
            Text = "🔒 NON-CUSTODIAL — VOS CLÉS RESTENT DANS VOTRE WALLET",
            AutoSize = true,
            Location = new Point(20, 18),
            ForeColor = Accent,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
        });
        // MaximumSize with a height of 0 caps the width at 920, so the AutoSize label wraps and
        // grows downward instead of widening past the card. The explicit \n always starts a second
        // line.
        safety.Controls.Add(new Label
        {
            Text = "LP Guardians ne vous demandera JAMAIS votre seed phrase, vos 12/24 mots ni votre clé privée.\nLes futures opérations on-chain devront être confirmées directement dans votre wallet.",
            AutoSize = true,
            MaximumSize = new Size(920, 0),
            Location = new Point(20, 51),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        });
        layout.Controls.Add(safety, 0, 1);

        // Actions card
        Panel actions = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Panel,
            Padding = new Padding(22),
            Margin = new Padding(0, 4, 0, 10)
        };
        actions.Controls.Add(new Label
        {
            Text = "QUE VOULEZ-VOUS FAIRE ?",
            AutoSize = true,
            Location = new Point(22, 20),
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold)
        });
        actions.Controls.Add(new Label
        {
            Text = "Vous n'avez pas besoin de connaître les ranges ni les réglages techniques. Guardian vous guide depuis votre objectif jusqu'à une proposition de position et de plage de prix en simulation.",
            AutoSize = true,
            MaximumSize = new Size(850, 0),
            Location = new Point(22, 59),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        });

        // Buttons are placed by absolute pixel coordinates. This one spans y 126 to 170 and the
        // secondary button spans 129 to 167, so both are centred on y 148. Horizontally they run
        // 22–252 and 270–500, which leaves x 520 for the badge.
        Button firstStart = new()
        {
            Text = "Commencer avec Guardian",
            Width = 230,
            Height = 44,
            Location = new Point(22, 126),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.FromArgb(8, 18, 12),
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        // With no flat border this button is drawn as a solid accent block, while the secondary
        // button keeps a border tinted TextMuted.
        firstStart.FlatAppearance.BorderSize = 0;
        // Each click passes a fixed page key to ShowPage, and this page does nothing more itself.
        firstStart.Click += (_, _) => ShowPage("first-position");
        actions.Controls.Add(firstStart);

        Button existing = new()
        {
            Text = "J'ai déjà une position",
            Width = 230,
            Height = 38,
            Location = new Point(270, 129),
            FlatStyle = FlatStyle.Flat,
            BackColor = Panel2,
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        existing.FlatAppearance.BorderColor = TextMuted;
        existing.Click += (_, _) => ShowPage("wallet");
        actions.Controls.Add(existing);

        // Badge takes the text and the Warning colour and returns a Label, which is then
        // positioned like the buttons.
        Label simBadge = Badge("SIMULATION UNIQUEMENT", Warning);
        simBadge.Location = new Point(520, 134);
        actions.Controls.Add(simBadge);
        // The help label added next goes into row 3 and docks to fill the flexible row.
        layout.Controls.Add(actions, 0, 2);

        // Secondary help
        layout.Controls.Add(new Label
        {
            Text = "Vous avez déjà une position mais elle n'apparaît pas ? Utilisez Actualiser dans la barre latérale. LP Guardians ne crée jamais de fausse position pour remplacer une donnée manquante.",
            Dock = DockStyle.Fill,
            Padding = new Padding(2, 12, 0, 0),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        }, 0, 3);

        return root;
    }
}
