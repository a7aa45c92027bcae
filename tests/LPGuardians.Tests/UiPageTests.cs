/*
 * Opens each sidebar page of the form the program builds and checks the figures, texts and layout
 * it shows, and it also provides the setup helpers that the other two test classes reuse.
 * StoreGlobalSettings, StoreStrategy and StoreStandInAccess write settings, a strategy, or an API
 * key with a wallet through the program's own stores, and UiRunner.Run calls the one given before
 * the form starts. Runs without readOnly check the demo provider's figures; readOnly runs read
 * through the key taken from KRYSTAL_API_KEY. One test sets the licence-enforcement variable for
 * the process and clears it in finally.
 */
using System.Windows.Forms;

namespace LPGuardians.Tests;

// Each sidebar page through the program's own wiring (Program.CreateMainForm, Demo provider).
[Collection("Ui")]
public class UiPageTests
{
    /// <summary>
    /// Shown on the wallet page cut down to its first six and last four characters.
    /// </summary>
    internal const string Wallet = "0x1234567890abcdef1234567890abcdef12345678";

    /// <summary>A user's global settings, saved through the program's store before the form starts.</summary>
    internal static void StoreGlobalSettings()
    {
        // These are the values UiDialogTests expects in the global settings dialog: chat id
        // 424242, interval 15, safety delay 6 and cost cap 25.
        var settings = new GuardianGlobalSettings
        {
            TelegramChatId = "424242",
            WalletSyncIntervalMinutes = 15,
            SafetyDelayHours = 6,
            MaximumTransitionCostUsd = 25,
            BetaTesterId = "TORLATOR-UITEST01",
        };
        // One profile of this type is stored, which is why the wallet dialog then proposes "Rabby
        // 2" as the next name.
        settings.UpsertWalletProfile(null, "Mon Rabby", "Rabby", Wallet, 8453);
        new JsonGuardianGlobalSettingsStore().Save(settings);
    }

    /// <summary>The demo position's strategy, saved as the strategy dialog saves it.</summary>
    internal static void StoreStrategy()
    {
        // The provider is built over the JSON strategy store, so the save below is written to the
        // store the form reads later.
        var provider = new DemoLPGuardiansDataProvider(new JsonPositionStrategySettingsStore());
        // The test requires a null result from the save, before any form starts.
        Assert.Null(provider.SavePositionStrategySettings(new PositionStrategySettingsSnapshot
        {
            PositionId = provider.GetPositionStrategySettingsSnapshot().PositionId,
            StrategyGoal = PositionStrategyGoal.AccumulateToken,
            AccumulationTokenSymbol = "cbBTC",
            TargetRangeWidthPercent = 24m,
            RangeAlertThresholdPercent = 5m,
            TargetToken0AllocationPercent = 40m,
            TargetToken1AllocationPercent = 60m,
            MaxEstimatedTransitionCostUsd = 7m,
            MaxSlippagePercent = 1m
        }));
    }

    [Fact]
    public void DashboardShowsTheDemoPositionAtStartAndAgainFromTheSidebar()
    {
        UiRunner.Run(async form =>
        {
            // The start page is captured after the form settles, then the dashboard is reached
            // again through another page; both texts must carry the same figures.
            await UiRunner.Settle();
            string start = UiRunner.Texts(form);
            await UiRunner.Open(form, "Positions");
            await UiRunner.Open(form, "Tableau de bord");
            foreach (string shown in new[] { start, UiRunner.Texts(form) })
            {
                Assert.Contains("VALEUR DU PORTEFEUILLE\n$3,020.00", shown);
                Assert.Contains("FRAIS NON RÉCLAMÉS\n$15.26", shown);
                Assert.Contains("PNL DE LA LP\n-$98.33", shown);
                Assert.Contains("Score Guardian\n82 / 100", shown);
                Assert.Contains("CONSERVER LA POSITION", shown);
            }
        });
    }

    [Fact]
    public void PositionsShowsFiguresAndTheOperationsThePlannerOffers()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Positions");
            string shown = UiRunner.Texts(form);
            Assert.Contains("1 POSITION ACTIVE", shown);
            Assert.Contains("VALEUR POSITION\n$3,020.00", shown);
            // The spaces are part of the shown text, so this checks the token name and its 78 %
            // share laid out on one aligned line.
            Assert.Contains("USDC                               78 %", shown);
            // Demo mode reads no wallet: adding is offered but unavailable, removing is available.
            Assert.Contains("indisponible", UiRunner.Find<Button>(form, "＋ Ajouter").AccessibleName);
            Assert.Contains("simulation disponible", UiRunner.Find<Button>(form, "− Retirer").AccessibleName);
        });
    }

    [Fact]
    public void AnalysesComparesTheLpWithHodl()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Analyses");
            string shown = UiRunner.Texts(form);
            Assert.Contains("PERFORMANCE LP\n+24.14%", shown);
            Assert.Contains("PERFORMANCE HODL\n+27.39%", shown);
            Assert.Contains("ÉCART LP / HODL\n-3.25%", shown);
            Assert.Contains("HODL estimé                $3,118.33", shown);
        });
    }

    [Fact]
    public void RebalancingLabComparesTheRangesWithTheStoredStrategy()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Laboratoire de rééquilibrage");
            string shown = UiRunner.Texts(form);
            Assert.Contains("SCORE ACTUEL\n82 / 100", shown);
            Assert.Contains("SCORE SIMULÉ\n86 / 100", shown);
            // The 40 / 60 target split and the 7.00 cap both come from StoreStrategy.
            Assert.Contains("Allocation cible              USDC 40% / cbBTC 60%", shown);
            Assert.Contains("$7.00 coût max", shown);
            // The recalculation reports in a message box.
            await UiRunner.Close(await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Recalculer la simulation")));
        }, StoreStrategy);
    }

    /// <summary>True when the label's area inside its padding holds its whole text, wrapped at its width.</summary>
    private static bool ShowsWholeText(Label label)
        => TextRenderer.MeasureText(label.Text, label.Font, new System.Drawing.Size(label.ClientSize.Width - label.Padding.Horizontal, int.MaxValue), TextFormatFlags.WordBreak).Height
           <= label.ClientSize.Height - label.Padding.Vertical;

    [Fact]
    public void TextsOfTheSettingsCardsTheEmptyStartAndTheLabRangeAreShownWhole()
    {
        UiRunner.Run(async form =>
        {
            // A metric card reads top down: title, value, then its subtitle, none covering another.
            await UiRunner.Open(form, "Paramètres");
            // The card's three labels are siblings under one parent, read in control order.
            Label[] card = UiRunner.Find<Label>(form, "MODE").Parent.Controls.Cast<Label>().ToArray();
            Assert.Equal(new[] { "MODE", "OBSERVATION", "Aucune exécution réelle" }, card.Select(l => l.Text));
            // A label may overlap the one above only by its own top padding: a title ending at 30
            // and a value starting at 24 with padding 6 gives 30 <= 30, which passes.
            Assert.True(card[0].Bottom <= card[1].Top + card[1].Padding.Top, $"title {card[0].Bounds} over value {card[1].Bounds}");
            Assert.True(card[1].Bottom <= card[2].Top + card[2].Padding.Top, $"value {card[1].Bounds} over subtitle {card[2].Bounds}");
            await UiRunner.Open(form, "Laboratoire de rééquilibrage");
            Assert.True(ShowsWholeText(UiRunner.All(form).OfType<Label>().Single(l => l.Text.StartsWith("RANGE ACTUELLE"))), "the current range is clipped");
        });
        // Without a Krystal key no position is read, so the start page replaces the dashboard.
        UiRunner.Run(async form =>
        {
            await UiRunner.Settle();
            Assert.True(ShowsWholeText(UiRunner.All(form).OfType<Label>().Single(l => l.Text.StartsWith("Vous avez déjà une position mais"))), "the help is clipped");
        }, readOnly: true);
    }

    [Fact]
    public void ALeftPageAndTheControlsOfARebuiltWindowAreReleased()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Positions");
            // A control from the Positions page is kept, so the test can check that the page is
            // disposed once another page opens.
            Button guided = UiRunner.Find<Button>(form, "Parcours guide");
            await UiRunner.Open(form, "Analyses");
            Assert.True(guided.IsDisposed, "the positions page is still held");
            Button dashboard = UiRunner.Find<Button>(form, "Tableau de bord");
            // Actualiser rebuilds the window, so the sidebar button found afterwards is a new
            // instance and the old one must be disposed.
            UiRunner.Find<Button>(form, "Actualiser").PerformClick();
            await UiRunner.Until(() => UiRunner.Find<Button>(form, "Tableau de bord") != dashboard, "the rebuilt window");
            Assert.True(dashboard.IsDisposed, "the sidebar before the rebuild is still held");
            // After the rebuild the Analyses page shows again with its figures.
            Assert.Contains("PERFORMANCE LP\n+24.14%", UiRunner.Texts(form));
        });
    }

    [Fact]
    public void HistoryShowsTheJournalCounts()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Historique");
            string shown = UiRunner.Texts(form);
            Assert.Contains("DÉCISIONS\n12", shown);
            Assert.Contains("SIMULATIONS\n4", shown);
            Assert.Contains("Activité récente", shown);
        });
    }

    [Fact]
    public void WalletShowsTheStoredProfile()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Wallet");
            // The combo text joins the profile name, the wallet type and the shortened address
            // with " | ".
            Assert.Contains("Mon Rabby | Rabby | 0x1234...5678", UiRunner.All(form).OfType<ComboBox>().Select(c => c.Text));
            UiRunner.Find<Button>(form, "Ajouter une adresse");
        }, StoreGlobalSettings);
    }

    [Fact]
    public void SettingsShowsTheStoredStrategy()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Paramètres");
            string shown = UiRunner.Texts(form);
            Assert.Contains("Largeur de range cible\nLargeur des scénarios.\n24%", shown);
            Assert.Contains("USDC 40% / cbBTC 60%", shown);
            // The 7 cost cap and 1 slippage from StoreStrategy, formatted with two decimals.
            Assert.Contains("$7.00 max • 1.00% slippage", shown);
        }, StoreStrategy);
    }

    [Fact]
    public void SubscriptionShowsThePaymentMeansWithoutAnInvoice()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Abonnement");
            string shown = UiRunner.Texts(form);
            Assert.Contains("Abonnement et activation", shown);
            Assert.Contains("Aucune facture active.", shown);
            UiRunner.Find<Button>(form, "Payer avec USDC");
            UiRunner.Find<Button>(form, "Payer avec Bitcoin Lightning");
        });
    }

    [Fact]
    public void WithTheLicenceEnforcedOnlyTheSubscriptionOpensAndAnInvoiceStaysPending()
    {
        // Set for the whole process before the form is created, and cleared in finally so later
        // tests in the collection start without it.
        Environment.SetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_ENFORCEMENT", "1");
        try
        {
            UiRunner.Run(async form =>
            {
                // No product page, not even the dashboard asked for at start, without a verified licence.
                Assert.Contains("Abonnement et activation", UiRunner.Texts(form));
                // The sidebar offers no dashboard button while the licence is unverified.
                Assert.DoesNotContain(UiRunner.All(form).OfType<Button>(), b => b.Text == "Tableau de bord");
                UiRunner.Find<Button>(form, "Payer avec USDC").PerformClick();
                // Paying with USDC creates an invoice shown as pending; the dashboard button stays
                // absent afterwards.
                await UiRunner.Until(() => UiRunner.Texts(form).Contains("EN ATTENTE DU PAIEMENT"), "the invoice of the commercial stand-in");
                Assert.DoesNotContain(UiRunner.All(form).OfType<Button>(), b => b.Text == "Tableau de bord");
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_ENFORCEMENT", null);
        }
    }

    [Fact]
    public void EveryPageOpensInReadOnlyModeOverTheStandIns()
    {
        UiRunner.Run(async form =>
        {
            // The status line appears once the read with the stored key finishes; the pair must
            // already be on the start page by then.
            await UiRunner.Until(() => UiRunner.Texts(form).Contains("Mode lecture seule • Krystal actif"), "the Krystal read");
            Assert.Contains("WETH / USDC", UiRunner.Texts(form));
            // Each page comes with one text it must show; "Tableau de bord" comes last, so the
            // loop ends back on the dashboard after visiting the others.
            foreach (var (page, shows) in new[]
            {
                ("Positions", "Position #1001"), ("Analyses", "Performance de la LP, comparaison HODL"),
                ("Laboratoire de rééquilibrage", "Comparer une nouvelle range"), ("Historique", "Journal des décisions"),
                ("Wallet", "Stand-in | Rabby | 0xa11c...0001"), ("Paramètres", "Configuration du moteur Guardian"),
                ("Abonnement", "Abonnement et activation"), ("Tableau de bord", "Vue d’ensemble du portefeuille"),
            })
            {
                await UiRunner.Open(form, page);
                Assert.Contains(shows, UiRunner.Texts(form));
            }
        }, StoreStandInAccess, readOnly: true);
    }

    /// <summary>The stand-in's Krystal key and wallet, entered as a user enters them.</summary>
    internal static void StoreStandInAccess()
    {
        // The key comes from KRYSTAL_API_KEY, or an empty string when that variable is unset, and
        // goes to the credential store.
        new WindowsCredentialKrystalApiKeyStore().Save(Environment.GetEnvironmentVariable("KRYSTAL_API_KEY") ?? "");
        var settings = new GuardianGlobalSettings();
        // The same address as UiJobTests.StandIn.
        settings.UpsertWalletProfile(null, "Stand-in", "Rabby", "0xa11ce00000000000000000000000000000000001", 8453);
        new JsonGuardianGlobalSettingsStore().Save(settings);
    }

    [Fact]
    public void FirstPositionFromThePositionsPageRanksPoolsOfTheStandIn()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Positions");
            // The guided path opens in place on the form, not as a dialog, so its controls are
            // searched on the form itself.
            UiRunner.Find<Button>(form, "Parcours guide").PerformClick();
            await UiRunner.Settle();
            // The amount field starts at 2000 and is the only numeric field on the page.
            Assert.Equal(2000m, UiRunner.All(form).OfType<NumericUpDown>().Single().Value);
            // The network list is the stand-in's chain list.
            await UiRunner.Until(() => UiRunner.All(form).OfType<ComboBox>().Any(c => c.Items.Cast<object>().Any(i => $"{i}" == "Ethereum")), "the network list");
            UiRunner.Find<Button>(form, "Guardian analyse pour moi").PerformClick();
            await UiRunner.Until(() => UiRunner.Texts(form).Contains("ANALYSE READ-ONLY TERMINÉE"), "the pool search");
            string shown = UiRunner.Texts(form);
            // Four pools are observed, all four are kept as candidates, and the first ranked row
            // is shown next.
            Assert.Contains("4 pools observées • 4 candidate(s) à étudier", shown);
            Assert.Contains("WETH/USDC • Aerodrome Slipstream • Guardian 90/100", shown);
            // The first row's study: 30-day pool history, range, entry costs and wallet balances.
            await UiRunner.Until(() => UiRunner.Texts(form).Contains("30 j"), "the 30-day pool study");
            shown = UiRunner.Texts(form);
            foreach (string part in new[] { "RANGE GUARDIAN", "COÛTS D'ENTRÉE", "AVOIRS WALLET", "Exemple de simulation CLMM" })
                Assert.Contains(part, shown);
            // The 30-day figure must be present, not shown as n/d.
            Assert.DoesNotContain("30 j n/d", shown);
        }, () => new WindowsCredentialKrystalApiKeyStore().Save(Environment.GetEnvironmentVariable("KRYSTAL_API_KEY") ?? ""));
    }
}
