/*
 * Small dialog that lists the serial port names and refreshes the list twice a second. It closes
 * as soon as the user clicks a port, leaving the chosen name in SelectedCOMport and the RS 485
 * check box state in RS485 for the caller to read after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace Monitor
{
    public class SelectComPort : Form
    {
        #region declarations
        public string SelectedCOMport;
        public bool RS485;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListBox lbPorts;
        private System.Windows.Forms.Timer tmr_refresh;
        private System.Windows.Forms.CheckBox cbRS485;

        #endregion
        #region initialize
        public SelectComPort()
        {
            InitializeComponent();
            // Closing with the window's X leaves these defaults, an empty name and false, so a
            // caller can tell that no port was picked.
            SelectedCOMport = "";
            RS485 = false;
            lbPorts.Items.AddRange(SerialPort.GetPortNames());
            tmr_refresh.Start();
        }
        #endregion
        #region events

        private void lbPorts_Click(object sender, EventArgs e)
        {
            ListBox lb = (ListBox)sender;
            if (lb.SelectedItem != null)
            {
                SelectedCOMport = (string)(lb.SelectedItem);
                // The check box is read at the moment of the click, so it must be set before a
                // port is chosen.
                RS485 = cbRS485.Checked;
                this.Close();
            }
        }
        private void tmr_refresh_Tick(object sender, EventArgs e)
        {
            // Rebuilding the list clears any highlighted item, so a selection only counts on the
            // click that closes the dialog.
            lbPorts.Items.Clear();
            lbPorts.Items.AddRange(SerialPort.GetPortNames());
        }
        #endregion
        #region stuff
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
            this.components = new System.ComponentModel.Container();
            this.lbPorts = new System.Windows.Forms.ListBox();
            this.tmr_refresh = new System.Windows.Forms.Timer(this.components);
            this.cbRS485 = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // lbPorts
            // 
            this.lbPorts.FormattingEnabled = true;
            this.lbPorts.Location = new System.Drawing.Point(12, 38);
            this.lbPorts.Name = "lbPorts";
            this.lbPorts.Size = new System.Drawing.Size(118, 212);
            this.lbPorts.TabIndex = 0;
            this.lbPorts.Click += new System.EventHandler(this.lbPorts_Click);
            // 
            // tmr_refresh
            // 
            this.tmr_refresh.Interval = 500;
            this.tmr_refresh.Tick += new System.EventHandler(this.tmr_refresh_Tick);
            // 
            // cbRS485
            // 
            this.cbRS485.AutoSize = true;
            this.cbRS485.Location = new System.Drawing.Point(12, 14);
            this.cbRS485.Name = "cbRS485";
            this.cbRS485.Size = new System.Drawing.Size(62, 17);
            this.cbRS485.TabIndex = 1;
            this.cbRS485.Text = "RS 485";
            this.cbRS485.UseVisualStyleBackColor = true;
            // 
            // SelectComPort
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(143, 266);
            this.Controls.Add(this.cbRS485);
            this.Controls.Add(this.lbPorts);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectComPort";
            this.Text = "SelectComPort";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
