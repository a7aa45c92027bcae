/*
 * Builds the guided first-position page of the main form and returns its root panel. The page has
 * a form for capital, network, objective and target asset, and a results area with a pool grid and
 * a detail panel. The network list starts with Base and is extended once, when the root panel's
 * handle is created. The prepare button starts SearchFirstPositionPoolsAsync. Each change to an
 * input clears results already on screen, and each change of grid selection loads that pool's
 * details. All of these share one PoolSearchView. Three static helpers format USD amounts, signed
 * percentages and the verdict label for display.
 */
using System.Numerics;
using System.Text.Json;
using System.Security.Cryptography;
using WinColor = System.Drawing.Color;
using WinFont = System.Drawing.Font;
using WinSize = System.Drawing.Size;
using WinPoint = System.Drawing.Point;
using WinCursors = System.Windows.Forms.Cursors;
using WinFormsTimer = System.Windows.Forms.Timer;
using LPGuardians.Models;

namespace LPGuardians;

public partial class Form1 : Form
{
    private Control BuildFirstPositionPage()
    {
        // host is returned to the caller and is the control whose HandleCreated starts the network
        // load, so it must be the panel that actually joins the window.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(28, 22, 28, 28) };
        // Only four row styles are added: header, warning and form get fixed heights of 82, 100
        // and 330 pixels, and the fourth row, holding the results, takes whatever height remains.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Bg };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        host.Controls.Add(layout);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
        header.Controls.Add(new Label { Text = "Guardian prépare ma première position", AutoSize = true, Location = new WinPoint(0, 4), ForeColor = TextMain, Font = new WinFont("Segoe UI Semibold", 22F, FontStyle.Bold) });
        header.Controls.Add(new Label { Text = "Mode guidé : dites ce que vous voulez obtenir. Guardian s'occupe des réglages techniques de la simulation.", AutoSize = true, Location = new WinPoint(3, 46), ForeColor = TextMuted, Font = new WinFont("Segoe UI", 10.5F) });
        layout.Controls.Add(header, 0, 0);

        var warning = new Panel { Dock = DockStyle.Fill, BackColor = Panel, Padding = new Padding(18), Margin = new Padding(0, 4, 0, 10) };
        warning.Controls.Add(new Label { Text = "SÉCURITÉ : ne saisissez jamais votre seed phrase ou votre clé privée dans LP Guardians.", AutoSize = true, Location = new WinPoint(18, 16), ForeColor = Accent, Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold) });
        warning.Controls.Add(new Label { Text = "Quand une opération réelle sera disponible, la confirmation se fera dans le wallet externe (Rabby ou équivalent).", AutoSize = true, Location = new WinPoint(18, 47), ForeColor = TextMuted, Font = new WinFont("Segoe UI", 10.5F) });
        layout.Controls.Add(warning, 0, 1);

        // The left column is a fixed 250 pixels for captions and the right column fills the rest;
        // the first four rows hold one caption and input pair each, at 50 pixels.
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, BackColor = Panel, Padding = new Padding(20), Margin = new Padding(0, 4, 0, 10) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 4; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Capital accepts 1 to 100,000,000 with two decimals and starts at 2000; its Value is read
        // when a search starts and each time grid selection changes.
        var capital = new NumericUpDown { DecimalPlaces = 2, Minimum = 1M, Maximum = 100000000M, Value = 2000M, ThousandsSeparator = true, Dock = DockStyle.Fill, BackColor = Panel2, ForeColor = TextMain, Font = new WinFont("Segoe UI", 10.5F), Margin = new Padding(0, 8, 0, 8) };
        var network = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = TextMain, FlatStyle = FlatStyle.Flat, Font = new WinFont("Segoe UI", 10.5F), Margin = new Padding(0, 8, 0, 8) };
        // Captured by the closures below and read through a getter when the search button is
        // clicked, so the search sees the latest choice. Until the selection changes it keeps
        // Base's id, the only entry added here.
        var selectedChainId = 8453;
        // Case-insensitive map from display name to chain id; LoadWalletNetworksAsync receives
        // this same dictionary with the combo box, so both can grow together.
        var networkIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        network.Items.Add("Base");
        networkIds["Base"] = 8453;
        network.SelectedIndex = 0;
        // A selected name with no entry in networkIds leaves selectedChainId at its previous value
        // instead of resetting it.
        network.SelectedIndexChanged += (_, _) =>
        {
            if (network.SelectedItem is string name && networkIds.TryGetValue(name, out var chainId))
            {
                selectedChainId = chainId;
            }
        };
        // Shared by the HandleCreated handler and the local loader so the remote list is requested
        // at most once per page instance.
        var supportedChainsLoaded = false;
        // The chain list is fetched when the page is shown (its handle is created once it joins
        // the window), not when it is built. VisibleChanged is not raised on that show under
        // Mono, only on removal. A recreated handle calls again, so the load tolerates repeats.
        host.HandleCreated += async (_, _) => await LoadSupportedChainsAsync();
        async Task LoadSupportedChainsAsync()
        {
            // Loads once; chains already listed keep their item, so the selection never moves.
            if (supportedChainsLoaded) return;
            // Set before the await, so a second handle creation during the load returns at the
            // check above rather than starting a parallel load. If the load throws, the flag stays
            // set and later handle creations do not call again.
            supportedChainsLoaded = true;
            await LoadWalletNetworksAsync(host, network, networkIds);
        }
        var objective = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = TextMain, FlatStyle = FlatStyle.Flat, Font = new WinFont("Segoe UI", 10.5F), Margin = new Padding(0, 8, 0, 8) };
        // Index 2, "Accumuler un actif", is the only objective that enables the target box (next
        // lines); index 0 is the guided default.
        objective.Items.AddRange(["Je ne sais pas — Guardian me guide", "Générer des frais", "Accumuler un actif", "Rester équilibré"]);
        objective.SelectedIndex = 0;
        var target = new TextBox { Dock = DockStyle.Fill, BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = new WinFont("Segoe UI", 10.5F), Margin = new Padding(0, 8, 0, 8), Enabled = false, PlaceholderText = "Ex. CBBTC, ETH, USDC..." };
        // Switching away from index 2 disables the box but does not clear the text already typed
        // in it.
        objective.SelectedIndexChanged += (_, _) => target.Enabled = objective.SelectedIndex == 2;

        // Local factory for the left-column captions so all four share font, colour and vertical
        // centring.
        Label Label(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = TextMuted, Font = new WinFont("Segoe UI Semibold", 10.5F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        form.Controls.Add(Label("Capital à analyser"), 0, 0); form.Controls.Add(capital, 1, 0);
        form.Controls.Add(Label("Réseau"), 0, 1); form.Controls.Add(network, 1, 1);
        form.Controls.Add(Label("Mon objectif principal"), 0, 2); form.Controls.Add(objective, 1, 2);
        form.Controls.Add(Label("Actif à accumuler (si applicable)"), 0, 3); form.Controls.Add(target, 1, 3);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 10, 0, 0), BackColor = Panel };
        var prepare = new Button { Text = "Guardian analyse pour moi", Width = 210, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = WinColor.FromArgb(8, 18, 12), Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold), Cursor = WinCursors.Hand };
        prepare.FlatAppearance.BorderSize = 0;
        var retour = new Button { Text = "Retour", Width = 110, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = TextMain, Font = new WinFont("Segoe UI Semibold", 11F), Cursor = WinCursors.Hand, Margin = new Padding(10, 0, 0, 0) };
        // Returns to the "setup" page; the inputs and any results on this page are left as they
        // are.
        retour.FlatAppearance.BorderSize = 0; retour.Click += (_, _) => ShowPage("setup");
        actions.Controls.Add(prepare); actions.Controls.Add(retour);
        // The buttons row and the hint row span both columns, so they sit under the captions and
        // inputs instead of inside the 250-pixel column.
        form.Controls.Add(actions, 0, 4); form.SetColumnSpan(actions, 2);
        var hint = new Label { Text = "MODE GUIDÉ GUARDIAN • Si vous choisissez \"Je ne sais pas\", Guardian utilise un profil de départ prudent et équilibré pour classer les pools et proposer une plage automatique en simulation.", Dock = DockStyle.Fill, ForeColor = Accent, BackColor = Panel, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = new WinFont("Segoe UI Semibold", 9.5F, FontStyle.Bold), Padding = new Padding(20, 0, 20, 0), Margin = new Padding(0) };
        form.Controls.Add(hint, 0, 5); form.SetColumnSpan(hint, 2);
        layout.Controls.Add(form, 0, 2);

        var rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(2, 8, 0, 0), Margin = new Padding(0) };

        // Rows are 56 pixels for the status text, 112 for the grid, and the remainder for the
        // detail panel.
        var resultLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Bg, Margin = new Padding(0), Padding = new Padding(0) };
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // This label is the first control handed to PoolSearchView, which can update it.
        var result = new Label { Dock = DockStyle.Fill, ForeColor = TextMuted, Font = new WinFont("Segoe UI", 10.5F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = "Guardian peut maintenant rechercher des pools en lecture seule et les classer selon leur liquidité, activité, fees observées, adéquation au capital et qualité des données." };
        resultLayout.Controls.Add(result, 0, 0);

        // Read-only, single full-row selection, so a selection change refers to one pool row at
        // most. Columns are declared by hand because AutoGenerateColumns is off. The grid starts
        // hidden, and InvalidatePoolScan treats its visibility as the sign that results are shown.
        var poolGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Panel,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            EnableHeadersVisualStyles = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            Visible = false,
            Margin = new Padding(0)
        };
        poolGrid.ColumnHeadersDefaultCellStyle.BackColor = Panel2;
        poolGrid.ColumnHeadersDefaultCellStyle.ForeColor = TextMuted;
        poolGrid.ColumnHeadersDefaultCellStyle.Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold);
        poolGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Panel2;
        poolGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = TextMuted;
        poolGrid.ColumnHeadersHeight = 32;
        poolGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        poolGrid.DefaultCellStyle.BackColor = Panel;
        poolGrid.DefaultCellStyle.ForeColor = TextMain;
        poolGrid.DefaultCellStyle.SelectionBackColor = Panel2;
        poolGrid.DefaultCellStyle.SelectionForeColor = TextMain;
        poolGrid.DefaultCellStyle.Font = new WinFont("Segoe UI", 10.5F);
        poolGrid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        poolGrid.GridColor = WinColor.FromArgb(42, 49, 59);
        poolGrid.RowTemplate.Height = 34;
        // Column widths split the grid width in proportion to FillWeight: Status, at 128, gets the
        // widest share and Guardian, at 72, the narrowest.
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Pair", HeaderText = "PAIRE", FillWeight = 95F });
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Protocol", HeaderText = "PROTOCOLE", FillWeight = 95F });
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Guardian", HeaderText = "GUARDIAN", FillWeight = 72F });
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tvl", HeaderText = "TVL", FillWeight = 92F });
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Volume24h", HeaderText = "VOLUME 24 H", FillWeight = 96F });
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fees24h", HeaderText = "FEES 24 H", FillWeight = 88F });
        poolGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "STATUT", FillWeight = 128F });
        resultLayout.Controls.Add(poolGrid, 0, 1);

        // Hidden at start, like the grid; its visibility is also checked before clearing results.
        var poolDetail = new Panel { Dock = DockStyle.Fill, BackColor = Panel, Visible = false, Margin = new Padding(0, 6, 0, 0), Padding = new Padding(12, 7, 12, 7) };
        // Six rows: title with status badge, scores line, then three fixed 34-pixel bands for
        // range, entry costs and wallet balances, and a scrolling body that takes what height
        // remains.
        var detailLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Panel, Margin = new Padding(0), Padding = new Padding(0) };
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var detailHeader = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Panel, Margin = new Padding(0), Padding = new Padding(0) };
        var poolDetailTitle = new Label { AutoSize = true, ForeColor = TextMain, Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold), Margin = new Padding(0, 3, 10, 0) };
        var poolDetailStatus = new Label { AutoSize = true, BackColor = Panel2, ForeColor = TextMuted, Font = new WinFont("Segoe UI Semibold", 8F, FontStyle.Bold), Padding = new Padding(7, 3, 7, 3), Margin = new Padding(0, 1, 0, 0) };
        detailHeader.Controls.Add(poolDetailTitle); detailHeader.Controls.Add(poolDetailStatus);
        detailLayout.Controls.Add(detailHeader, 0, 0);
        var poolDetailScores = new Label { Dock = DockStyle.Fill, ForeColor = TextMuted, Font = new WinFont("Segoe UI", 10.5F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        detailLayout.Controls.Add(poolDetailScores, 0, 1);
        // The range, costs and balances labels start with "en attente" placeholder texts and are
        // all handed to PoolSearchView.
        var poolGuardianRange = new Label { Dock = DockStyle.Fill, ForeColor = Accent, BackColor = Panel2, Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 2, 0, 4), Text = "RANGE GUARDIAN • analyse en attente" };
        detailLayout.Controls.Add(poolGuardianRange, 0, 2);
        var poolEntryCosts = new Label { Dock = DockStyle.Fill, ForeColor = Warning, BackColor = Panel2, Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 2, 0, 4), Text = "COÛTS D'ENTRÉE • analyse en attente" };
        detailLayout.Controls.Add(poolEntryCosts, 0, 3);
        var poolWalletBalances = new Label { Dock = DockStyle.Fill, ForeColor = TextMuted, BackColor = Panel2, Font = new WinFont("Segoe UI Semibold", 11F, FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 2, 0, 4), Text = "AVOIRS WALLET • lecture publique en attente" };
        detailLayout.Controls.Add(poolWalletBalances, 0, 4);
        // Read-only, with URL detection and tab stop off, so it only displays text and the Tab key
        // skips it.
        var poolDetailBody = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Panel, ForeColor = TextMuted, Font = new WinFont("Segoe UI", 10.5F), DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false, Margin = new Padding(0) };
        detailLayout.Controls.Add(poolDetailBody, 0, 5);
        poolDetail.Controls.Add(detailLayout);
        resultLayout.Controls.Add(poolDetail, 0, 2);
        // The search and detail code is shared with BuildPoolSearchResults; the view also holds the
        // detail load counter of this page instance.
        var poolView = new PoolSearchView(result, poolGrid, poolDetail, poolDetailTitle, poolDetailStatus, poolDetailScores, poolGuardianRange, poolEntryCosts, poolWalletBalances, poolDetailBody);
        // Shown results are cleared; a search still running is dropped by its own context check.
        void InvalidatePoolScan(string reason)
        {
            // Visibility is the only test of whether results are on screen. Edits made before the
            // first search, or after results were already cleared, do nothing here.
            if (poolGrid.Visible || poolDetail.Visible) ClearPoolScan(poolView, reason);
        }

        // Each spinner step or typed change raises ValueChanged, so any capital change after a
        // search clears the shown results.
        capital.ValueChanged += (_, _) => InvalidatePoolScan("le capital a été modifié");
        // Registered after the chain-id handler, so the stored id is updated before the results
        // are cleared.
        network.SelectedIndexChanged += (_, _) => InvalidatePoolScan("le réseau a été modifié");
        objective.SelectedIndexChanged += (_, _) => InvalidatePoolScan("l'objectif a été modifié après la recherche");
        target.TextChanged += (_, _) => InvalidatePoolScan("l'actif ciblé a été modifié après la recherche");
        // Passes the capital value read at the moment the selection changes, so a detail load uses
        // the capital then shown in the form.
        poolGrid.SelectionChanged += async (_, _) => await ShowSelectedPoolDetailsAsync(poolView, capital.Value);
        rightPanel.Controls.Add(resultLayout);
        layout.Controls.Add(rightPanel, 0, 3);

        // The chain id goes in as a lambda, not a value, so a network chosen after the page was
        // built is read at click time. The other inputs are passed as controls for the search to
        // read.
        prepare.Click += async (_, _) => await SearchFirstPositionPoolsAsync(poolView, host, prepare, () => selectedChainId, objective, capital, target);
        return host;
    }

    /// <summary>
    /// A missing value shows an em dash. Otherwise the amount is rounded to whole dollars with
    /// comma grouping in invariant culture, for example 1234567.8 gives "$1,234,568", and -1500
    /// gives "$-1,500" because the sign comes after the literal dollar sign.
    /// </summary>
    private static string FormatPoolUsd(decimal? value)
    {
        if (value is null) return "—";
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "${0:N0}", value.Value);
    }

    /// <summary>
    /// The default value of the verdict type maps to "Observation prudente", and any other value
    /// maps to "Candidate à étudier".
    /// </summary>
    private static string PoolGuardianStatusLabel(PoolGuardianVerdict verdict)
    {
        return verdict != default
            ? "Candidate à étudier"
            : "Observation prudente";
    }

    /// <summary>
    /// Missing values show "n/d". The three format sections give positives a plus sign, negatives a
    /// minus sign and zero no sign, each with at most two decimals, for example 3.456 gives
    /// "+3.46%", -0.5 gives "-0.5%" and 0 gives "0%".
    /// </summary>
    private static string FormatPoolPercent(decimal? value)
    {
        return value is null ? "n/d" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:+0.##;-0.##;0.##}%", value.Value);
    }
}
