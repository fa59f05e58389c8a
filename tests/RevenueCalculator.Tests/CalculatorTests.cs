/*
 * Drives the revenue calculator window end to end: a RatesServer on port 5078 serves rates.json,
 * and each test opens Form1, reads its private controls by reflection, works them as a user would
 * and checks the coin list, the rate grid and the revenue rows. The last test calls
 * RevenueCalculatorService directly for the zero-divisor cases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AutoMiner;
using AutoMiner.Models;
using AutoMiner.Services;
using Xunit;

public class CalculatorTests
{
    static readonly string data = Path.Combine(AppContext.BaseDirectory, "rates.json");
    /// <summary>
    /// Shared by every test and started once, on first static initialization; Open reads this field
    /// so the server is surely running before the form makes its first request, and one test moves
    /// the served file away and back.
    /// </summary>
    static readonly object server = RatesServer.Server.Start(5078, data);

    // Opens Form1 as Program.Main does and lets its Load run.
    static Form1 Open()
    {
        // The expected texts such as "358,202.250" rely on invariant number formatting, with comma
        // groups and a point for decimals.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        GC.KeepAlive(server);
        var form = new Form1();
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// GetField gives null for a misspelt name, which surfaces as a NullReferenceException rather
    /// than a failed assertion.
    /// </summary>
    static T Get<T>(Form1 form, string name) =>
        (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    static void Select(Form1 form, string fullName)
    {
        var list = Get<ListBox>(form, "lstboxCoins");
        // FindIndex gives -1 when no coin has that name, and -1 clears the selection instead of
        // failing; DoEvents then lets the selection handler finish.
        list.SelectedIndex = list.Items.Cast<Coin>().ToList().FindIndex(c => c.Name == fullName);
        Application.DoEvents();
    }

    [Fact]
    public void ListsAcceptedCoinsByFullNameWithTheirData()
    {
        using (var form = Open())
        {
            var list = Get<ListBox>(form, "lstboxCoins");
            // Siacoin has no snapshot and Trezarcoin no price, so both are left out.
            Assert.Equal(new[] { "Bitcoin (BTC)", "Ethereum (ETH)", "Litecoin (LTC)", "DigiByte (DGB)" },
                list.Items.Cast<object>().Select(list.GetItemText));
            Coin dgb = list.Items.Cast<Coin>().Last();
            Assert.Equal(new[] { 1200000m, 15m, 665.5m, 0.0084m, 0.0091m },
                new[] { dgb.NetworkHash, dgb.BlockTime, dgb.BlockReward, dgb.Euro, dgb.Usd });
        }
    }

    [Fact]
    public void WhenTheServiceIsUnavailableTheWindowOpensWithNoCoinAndCalculateAddsNoRow()
    {
        // Without its data file the stand-in answers 503, the coin list request among them.
        File.Move(data, data + ".away");
        try
        {
            using (var form = Open())
            {
                Assert.Empty(Get<ListBox>(form, "lstboxCoins").Items);
                Get<TextBox>(form, "txtHashrate").Text = "5000000";
                Get<Button>(form, "btnCalculate").PerformClick();
                Assert.Equal(0, Get<DataGridView>(form, "dgrdRevenue").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            }
        }
        finally { File.Move(data + ".away", data); }
    }

    [Fact]
    public void SelectingACoinShowsItsRates()
    {
        using (var form = Open())
        {
            var grid = Get<DataGridView>(form, "dataGridView1");
            // A function, so each call reads the grid afresh, turning every row into code=value
            // from its first two cells.
            Func<IEnumerable<string>> shown = () => grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value).ToList();
            // The first coin is selected, with its rates, as soon as the window opens.
            Assert.Equal(0, Get<ListBox>(form, "lstboxCoins").SelectedIndex);
            Assert.Equal(new[] { "BTC=1", "USD=43250.5", "EUR=39800.25" }, shown());
            Select(form, "Litecoin (LTC)");
            Assert.Equal(new[] { "BTC=0.0017", "USD=76.1", "EUR=70" }, shown());
        }
    }

    [Fact]
    public void CalculateAddsTheDailyRevenueRow()
    {
        using (var form = Open())
        {
            var rows = Get<DataGridView>(form, "dgrdRevenue").Rows;
            // Without a click the first coin counts: 4e12 / (4e20 / 1e6) of 144 blocks * 6.25 BTC a day at 39800.25 EUR.
            Get<TextBox>(form, "txtHashrate").Text = "4000000000000";
            Get<Button>(form, "btnCalculate").PerformClick();
            // Traced: 4e12 / 4e14 = 0.01 of 900 BTC a day is 9 BTC, and 9 × 39800.25 = 358202.25,
            // printed with group commas and three decimals.
            Assert.Equal(new object[] { "Bitcoin (BTC)", "358,202.250" }, new[] { rows[0].Cells[0].Value, rows[0].Cells[1].Value });
            Select(form, "Litecoin (LTC)");
            Get<TextBox>(form, "txtHashrate").Text = "5000000";
            // Traced: 5e6 / 5e8 = 0.01 of 3600 LTC a day is 36 LTC, and 36 × 70 = 2520, appended
            // as rows[1] after the Bitcoin row.
            Get<Button>(form, "btnCalculate").PerformClick();
            // 5e6 / (5e14 / 1e6) of 576 blocks * 6.25 LTC a day at 70 EUR.
            Assert.Equal(new object[] { "Litecoin (LTC)", "2,520.000" }, new[] { rows[1].Cells[0].Value, rows[1].Cells[1].Value });
        }
    }

    [Fact]
    public void EmptyOrNonNumericHashRateAddsNoRow()
    {
        using (var form = Open())
        {
            Select(form, "Litecoin (LTC)");
            var rows = Get<DataGridView>(form, "dgrdRevenue").Rows;
            // Comparing before and after, rather than expecting zero, keeps the placeholder row
            // out of the comparison.
            int before = rows.Count;
            foreach (string text in new[] { "", "fast" })
            {
                Get<TextBox>(form, "txtHashrate").Text = text;
                Get<Button>(form, "btnCalculate").PerformClick();
            }
            Assert.Equal(before, rows.Count);
        }
    }

    [Fact]
    public void RevenueIsZeroWhenADivisorIsZero()
    {
        // BlockTime and then NetworkHash are set to zero, each a divisor in the formula, and both
        // give 0 rather than an exception.
        Assert.Equal(0m, RevenueCalculatorService.CalculateRevenueEuro(new Coin { NetworkHash = 1, BlockTime = 0, BlockReward = 1, Euro = 1 }, 1));
        Assert.Equal(0m, RevenueCalculatorService.CalculateRevenueEuro(new Coin { NetworkHash = 0, BlockTime = 1, BlockReward = 1, Euro = 1 }, 1));
    }
}
