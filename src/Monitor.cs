/*
 * Builds the main window from App.config: module addresses and command lines separated by ';',
 * plus a refresh time, then creates the Communication object, the coordinate system, one abscissa
 * and ordinate, and two diagrams over the same modules and commands. Cyclic reads are switched off
 * while both diagrams are queued and switched on again before the refresh timer starts. Mouse
 * moves gather the hint of every diagram under the pointer into one tooltip, which is shown or
 * hidden only when its text changes. Closing the form sets the Closing flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Monitor
{
    /// <summary>
    /// Main window. The axes and the "Max" and "Current" diagrams hook its events and draw on it;
    /// the module addresses, command lines and refresh time come from App.config.
    /// </summary>
    public class Monitor : Form
    {
        #region declarations
        System.ComponentModel.IContainer components;
        public System.Windows.Forms.Timer tmr_refresh;//drains the diagrams' queues
        public System.Windows.Forms.BindingSource bsDiagrams;
        public System.Windows.Forms.BindingSource bsOrdinates;
        System.Windows.Forms.ToolTip tt_hint;
        System.Windows.Forms.Button btnSettings;

        public Communication comm;
        public CoordSys cs;
        public Abscissa ab;
        public Ordinate ob;//base ordinate
        Settings settings;
        string sHint;//text the hint shows now, null when hidden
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
            this.components = new System.ComponentModel.Container();
            this.tmr_refresh = new System.Windows.Forms.Timer(this.components);
            this.bsDiagrams = new System.Windows.Forms.BindingSource(this.components);
            this.bsOrdinates = new System.Windows.Forms.BindingSource(this.components);
            this.tt_hint = new System.Windows.Forms.ToolTip(this.components);
            this.btnSettings = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.bsDiagrams)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsOrdinates)).BeginInit();
            this.SuspendLayout();
            // 
            // tmr_refresh
            // 
            this.tmr_refresh.Interval = 100;
            // 
            // btnSettings
            // 
            this.btnSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSettings.Location = new System.Drawing.Point(697, 12);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(75, 23);
            this.btnSettings.TabIndex = 0;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // Monitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(784, 461);
            this.Controls.Add(this.btnSettings);
            this.DoubleBuffered = true;
            this.Name = "Monitor";
            this.Text = "Monitor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Monitor_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.bsDiagrams)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsOrdinates)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
        #region constructor
        public Monitor()
        {
            InitializeComponent();
            string[] modules = ConfigurationManager.AppSettings["Modules"].Split(';');
            // Each command becomes its ASCII bytes with no line ending; "val1;val2;val3" gives
            // three arrays, and a trailing ';' would add an empty command.
            List<byte[]> commands = ConfigurationManager.AppSettings["Commands"].Split(';').Select(c => Encoding.ASCII.GetBytes(c)).ToList();
            // Milliseconds, handed to both diagrams; a non-numeric value makes int.Parse throw a
            // FormatException.
            int iRefreshTime = int.Parse(ConfigurationManager.AppSettings["RefreshTime"]);

            comm = new Communication();
            // Cyclic reads wait until both diagrams are queued: the thread must take them in one
            // pass, because "Current" hands on what "Max" has read in the same pass.
            comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = false;
            cs = new CoordSys(60, ClientSize.Height - 40, 6, 10, this);
            ab = new Abscissa(cs, new Pen(Color.Black), 1, 50, this);
            // With 20 value units per division and 50 px between major ticks, value 100 sits 250
            // px above the abscissa line, as the zoom test checks.
            ob = new Ordinate(cs, new Pen(Color.Black), 20, 50, this);
            bsOrdinates.DataSource = new List<Ordinate> { ob };
            // The two diagrams get separate DispatchKey objects over the same address array,
            // because keys are compared by reference; the tests find the diagrams by the names set
            // here.
            bsDiagrams.DataSource = new List<Diagram> {
                new Diagram(this, ab, ob, cs, new DispatchKey(modules, true), commands, iRefreshTime, Color.Red) { Name = "Max" },
                new Diagram(this, ab, ob, cs, new DispatchKey(modules, false), commands, iRefreshTime, Color.DodgerBlue) { Name = "Current" } };
            // Set only after both diagrams exist, so one pass of the thread can take both requests
            // together.
            comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = true;
            // Started last, so the first tick already finds both diagrams in bsDiagrams.
            tmr_refresh.Start();
        }
        #endregion
        #region event handles
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);//the diagrams test the point first
            var hint = new StringBuilder();
            foreach (Diagram d in bsDiagrams)
                if (d.bMouseOver)
                {
                    object[] v = d.curValues;
                    hint.AppendFormat("{0}: module {1}, {2}\nVAL1 {3}\nVAL2 {4}\nVAL3 {5}\nSUM {6}\nSTATUS {7}\n", d.Name,
                        v[(int)Diagram.curMouseValues.TIME], v[(int)Diagram.curMouseValues.IP],
                        v[(int)Diagram.curMouseValues.VAL1], v[(int)Diagram.curMouseValues.VAL2], v[(int)Diagram.curMouseValues.VAL3],
                        v[(int)Diagram.curMouseValues.SUM], v[(int)Diagram.curMouseValues.STATUS]);
                }
            // TrimEnd drops the final newline; the text is null when no diagram reports the
            // pointer, so the comparison below also stops the tooltip from following the pointer
            // while its text stays the same.
            string s = hint.Length > 0 ? hint.ToString().TrimEnd() : null;
            if (s == sHint)
                return;
            sHint = s;
            // A null text hides the tooltip; any other text shows it 12 px right of and below the
            // pointer.
            if (s == null)
                tt_hint.Hide(this);
            else
                tt_hint.Show(s, this, e.X + 12, e.Y + 12);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing sHint makes the next move over a diagram show its hint again, even when the
            // text equals the last one.
            sHint = null;
            tt_hint.Hide(this);
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            // One Settings window is created on the first click and reused; Activate brings it to
            // the front when it is already open.
            if (settings == null)
                settings = new Settings(this);
            settings.Show();
            settings.Activate();
        }

        private void Monitor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The polling thread ends itself when it sees the flag.
            comm.CommPar[Communication.CommParameters.Closing] = true;
        }
        #endregion
    }
}
