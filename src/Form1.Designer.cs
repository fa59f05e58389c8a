namespace AutoMiner
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCalculate = new System.Windows.Forms.Button();
            this.lstboxCoins = new System.Windows.Forms.ListBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.dgrdRevenue = new System.Windows.Forms.DataGridView();
            this.txtHashrate = new System.Windows.Forms.TextBox();
            this.lblHashRate = new System.Windows.Forms.Label();
            this.Coin = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Revenue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgrdRevenue)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCalculate
            // 
            this.btnCalculate.Location = new System.Drawing.Point(515, 168);
            this.btnCalculate.Name = "btnCalculate";
            this.btnCalculate.Size = new System.Drawing.Size(109, 26);
            this.btnCalculate.TabIndex = 1;
            this.btnCalculate.Text = "Calculate";
            this.btnCalculate.UseVisualStyleBackColor = true;
            this.btnCalculate.Click += new System.EventHandler(this.btnCalculate_Click);
            // 
            // lstboxCoins
            // 
            this.lstboxCoins.FormattingEnabled = true;
            this.lstboxCoins.Location = new System.Drawing.Point(30, 27);
            this.lstboxCoins.Name = "lstboxCoins";
            this.lstboxCoins.Size = new System.Drawing.Size(409, 277);
            this.lstboxCoins.TabIndex = 2;
            this.lstboxCoins.SelectedIndexChanged += new System.EventHandler(this.lstboxCoins_SelectedIndexChanged);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(515, 60);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.dataGridView1.Size = new System.Drawing.Size(550, 90);
            this.dataGridView1.TabIndex = 3;
            // 
            // dgrdRevenue
            // 
            this.dgrdRevenue.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgrdRevenue.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgrdRevenue.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Coin,
            this.Revenue});
            this.dgrdRevenue.Location = new System.Drawing.Point(515, 225);
            this.dgrdRevenue.Name = "dgrdRevenue";
            this.dgrdRevenue.Size = new System.Drawing.Size(550, 79);
            this.dgrdRevenue.TabIndex = 4;
            // 
            // txtHashrate
            // 
            this.txtHashrate.Location = new System.Drawing.Point(581, 24);
            this.txtHashrate.Name = "txtHashrate";
            this.txtHashrate.Size = new System.Drawing.Size(241, 20);
            this.txtHashrate.TabIndex = 5;
            // 
            // lblHashRate
            // 
            this.lblHashRate.AutoSize = true;
            this.lblHashRate.Location = new System.Drawing.Point(515, 27);
            this.lblHashRate.Name = "lblHashRate";
            this.lblHashRate.Size = new System.Drawing.Size(50, 13);
            this.lblHashRate.TabIndex = 6;
            this.lblHashRate.Text = "Hashrate";
            // 
            // Coin
            // 
            this.Coin.HeaderText = "Coin";
            this.Coin.Name = "Coin";
            // 
            // Revenue
            // 
            this.Revenue.HeaderText = "Revenue";
            this.Revenue.Name = "Revenue";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1291, 701);
            this.Controls.Add(this.lblHashRate);
            this.Controls.Add(this.txtHashrate);
            this.Controls.Add(this.dgrdRevenue);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.lstboxCoins);
            this.Controls.Add(this.btnCalculate);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgrdRevenue)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnCalculate;
        private System.Windows.Forms.ListBox lstboxCoins;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.DataGridView dgrdRevenue;
        private System.Windows.Forms.TextBox txtHashrate;
        private System.Windows.Forms.Label lblHashRate;
        private System.Windows.Forms.DataGridViewTextBoxColumn Coin;
        private System.Windows.Forms.DataGridViewTextBoxColumn Revenue;
    }
}
