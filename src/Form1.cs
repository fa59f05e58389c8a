/*
 * Fetches the coins once, when the form is constructed, and lists them by name with Id as the
 * value. Choosing a coin shows its exchange rates in the upper grid. Each Calculate click appends
 * one row with the coin name and its estimated daily euro revenue. Both handlers find the coin
 * again by the selected Id.
 */
using AutoMiner.Models;
using AutoMiner.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace AutoMiner
{
    public partial class Form1 : Form
    {
        List<Coin> coins = WebApiService.GetCoins();

        public Form1()
        {
            InitializeComponent();
        }

        private void btnCalculate_Click(object sender, EventArgs e)
        {
            decimal hashRate;

            // No row is added unless the hashrate parses as a decimal under the current culture
            // and a coin is selected.
            if (!string.IsNullOrEmpty(txtHashrate.Text) && decimal.TryParse(txtHashrate.Text, out hashRate) && lstboxCoins.SelectedValue != null)
            {

                Coin coin = coins.Where(m => m.Id == lstboxCoins.SelectedValue.ToString()).FirstOrDefault();

                decimal revenue = RevenueCalculatorService.CalculateRevenueEuro(coin, hashRate);

                // Keeps three decimals and group separators, e.g. 1234.5 shows as 1,234.500.
                string revenueText = $"{revenue:0,0.000}";

                dgrdRevenue.Rows.Add(coin.Name, revenueText);
            }

          
        }

        private void lstboxCoins_SelectedIndexChanged(object sender, EventArgs e)
        {
            lstboxCoins.DisplayMember = "Name";
            lstboxCoins.ValueMember = "Id";

            if (lstboxCoins.SelectedValue != null)
            {
                var exchange = coins.Where(m => m.Id == lstboxCoins.SelectedValue.ToString()).FirstOrDefault().ExchangeCoin;

                if (exchange != null)
                {
                    // Each KeyValuePair of the rate map becomes one row, with Key and Value
                    // columns.
                    dataGridView1.DataSource = exchange.ToArray();
                }
            }

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            lstboxCoins.DisplayMember = "Name";
            lstboxCoins.ValueMember = "Id";
            lstboxCoins.DataSource = coins;
        }
    }
}
