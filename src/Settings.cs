/*
 * Settings window bound to the main form. The two grids edit the main form's diagram and ordinate
 * binding sources directly, and the text box and the colour cells open a colour dialog. One button
 * opens the port selector and another exports every diagram's data. Closing the window only hides
 * it, so the same instance and its bindings can be shown again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Monitor
{
    public class Settings : Form
    {
        #region declarations
        System.ComponentModel.IContainer components;
        System.Windows.Forms.DataGridView dgwOrdinates;
        System.Windows.Forms.DataGridView dgwDiagrams;
        System.Windows.Forms.ColorDialog cd;
        System.Windows.Forms.TextBox tbBOcolor;
        System.Windows.Forms.Label label1;
        System.Windows.Forms.Button btnSetComPort;

        System.Windows.Forms.Button btnExport;
        System.Windows.Forms.SaveFileDialog sfd;
        System.Windows.Forms.ProgressBar pbExport;

        Monitor main;//reference to main application
        #endregion

        #region initialization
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgwOrdinates = new System.Windows.Forms.DataGridView();
            this.dgwDiagrams = new System.Windows.Forms.DataGridView();
            this.cd = new System.Windows.Forms.ColorDialog();
            this.tbBOcolor = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnSetComPort = new System.Windows.Forms.Button();

            this.btnExport = new System.Windows.Forms.Button();
            this.sfd = new System.Windows.Forms.SaveFileDialog();
            this.pbExport = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.dgwOrdinates)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgwDiagrams)).BeginInit();
            this.SuspendLayout();
            // 
            // dgwOrdinates
            // 
            this.dgwOrdinates.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.dgwOrdinates.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgwOrdinates.Location = new System.Drawing.Point(12, 56);
            this.dgwOrdinates.Name = "dgwOrdinates";
            this.dgwOrdinates.Size = new System.Drawing.Size(402, 106);
            this.dgwOrdinates.TabIndex = 0;
            // 
            // dgwDiagrams
            // 
            this.dgwDiagrams.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgwDiagrams.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgwDiagrams.Location = new System.Drawing.Point(12, 168);
            this.dgwDiagrams.Name = "dgwDiagrams";
            this.dgwDiagrams.Size = new System.Drawing.Size(402, 149);
            this.dgwDiagrams.TabIndex = 1;
            this.dgwDiagrams.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgwDiagrams_CellClick);
            // 
            // cd
            // 
            this.cd.SolidColorOnly = true;
            // 
            // tbBOcolor
            // 
            this.tbBOcolor.Location = new System.Drawing.Point(113, 11);
            this.tbBOcolor.Name = "tbBOcolor";
            this.tbBOcolor.Size = new System.Drawing.Size(70, 20);
            this.tbBOcolor.TabIndex = 2;
            this.tbBOcolor.MouseClick += new System.Windows.Forms.MouseEventHandler(this.tbBOcolor_MouseClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Base ordinate color";
            // 
            // btnSetComPort
            // 
            this.btnSetComPort.Location = new System.Drawing.Point(339, 12);
            this.btnSetComPort.Name = "btnSetComPort";
            this.btnSetComPort.Size = new System.Drawing.Size(75, 23);
            this.btnSetComPort.TabIndex = 4;
            this.btnSetComPort.Text = "COM port";
            this.btnSetComPort.UseVisualStyleBackColor = true;
            this.btnSetComPort.Click += new System.EventHandler(this.btnSetComPort_Click);
            // 
            // btnExport
            // 
            this.btnExport.Location = new System.Drawing.Point(339, 330);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(75, 23);
            this.btnExport.TabIndex = 5;
            this.btnExport.Text = "Export";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // sfd
            // 
            this.sfd.DefaultExt = "\"m\"";
            this.sfd.Filter = "m files|*.m|All files|*.*";
            // 
            // pbExport
            // 
            this.pbExport.Location = new System.Drawing.Point(12, 330);
            this.pbExport.Name = "pbExport";
            this.pbExport.Size = new System.Drawing.Size(321, 23);
            this.pbExport.TabIndex = 6;
            this.pbExport.Visible = false;
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(426, 365);
            this.Controls.Add(this.pbExport);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.btnSetComPort);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbBOcolor);
            this.Controls.Add(this.dgwDiagrams);
            this.Controls.Add(this.dgwOrdinates);
            this.Name = "Settings";
            this.Text = "Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Settings_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dgwOrdinates)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgwDiagrams)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        #region constructor
        public Settings(Monitor MainForm)
        {
            main = MainForm;
            // The grids are created in InitializeComponent, so the data sources can only be
            // assigned after it.
            InitializeComponent();
            dgwDiagrams.DataSource = main.bsDiagrams;
            dgwOrdinates.DataSource = main.bsOrdinates;
            tbBOcolor.Text = main.ob.color.Name;
        }
        #endregion
        #region event handles
        private void Settings_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling the close keeps the form and its controls alive for the next Show.
            e.Cancel = true;
            this.Hide();
        }       
        private void dgwDiagrams_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            //handle row with color
            if (e.ColumnIndex >= 0 && dgwDiagrams.Columns[e.ColumnIndex].Name == "color" && e.RowIndex >= 0)
            {
                // The color cell must hold a Color value or this cast throws. The dialog result is
                // not checked; after Cancel, cd.Color still holds the value set just before, so
                // the cell is written back unchanged.
                cd.Color = (Color)dgwDiagrams["color", e.RowIndex].Value;
                cd.ShowDialog();
                dgwDiagrams["color", e.RowIndex].Value = cd.Color;
            }
        }

        private void tbBOcolor_MouseClick(object sender, MouseEventArgs e)
        {
            cd.Color = main.ob.color;
            cd.ShowDialog();
            // Same pattern as the grid cell: Cancel leaves the base ordinate colour as it was.
            main.ob.color = cd.Color;
            tbBOcolor.Text = cd.Color.Name;
        }

        private void btnSetComPort_Click(object sender, EventArgs e)
        {
            SelectComPort scp = new SelectComPort();
            scp.ShowDialog();//change options, or close with X
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // once the modal dialog returns.
            scp.Dispose();
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            if (sfd.ShowDialog() == DialogResult.OK)
                vExport(sfd.FileName);
        }

        /// <summary>
        /// Writes a copy of each diagram's data on excel's own thread, which shows and hides the
        /// bar and disables the button until it is done.
        /// </summary>
        public void vExport(string FileName)
        {
            // Each diagram's list is copied into a new List, so the export thread goes through a
            // snapshot even if the originals change. The ModuleValue objects themselves are
            // shared, not copied.
            var ld = new List<ModuleValue>[main.bsDiagrams.Count];
            for (int i = 0; i < ld.Length; i++)
                ld[i] = new List<ModuleValue>(((Diagram)main.bsDiagrams[i]).ListData);
            // The excel constructor starts the writing thread itself, so no reference is kept
            // here.
            new excel(ld, FileName, pbExport, btnExport);
        }
        #endregion
    }
}
