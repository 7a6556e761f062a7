/*
 * Runs three endless worker loops on background threads for the one client whose id is read from
 * client.resources: one posts queued messages, one follows users found by keyword search or among
 * a named user's followers, and one unfollows accounts that do not follow back. Accounts,
 * credentials, keywords and limits come from clsDatabase calls, and each loop writes progress
 * lines to its own ListView through Invoke-marshalled helpers. The load handler must define the
 * DataTable schemas and read the client id before it starts the threads, because the loops add
 * rows to those tables and pass the id to every query. Follow and unfollow events collect in
 * memory and are bulk-copied into tweet_aflog at the end of a pass, after which each loop sleeps
 * and its thread calls it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DBTransact;
using System.Data.SqlClient;
using System.Threading;
using Twitterizer.Framework;
using System.Resources;
using System.Collections;
using System.Configuration;
using System.Xml;

namespace Autotweeting
{
    /// <summary>
    /// Hidden tray window that doubles as the log viewer and as the owner of all worker state;
    /// every field declared after the designer block is shared by the threads started in
    /// AutoTwitter_Load.
    /// </summary>
    public class AutoTwitter : Form
    {
        private TabControl tabControl1;
        private TabPage tabPage1;
        /// <summary>
        /// Log for the posting loop; Sorting is Ascending, so its lines are ordered by their
        /// first-column text rather than by the time they were added.
        /// </summary>
        private ListView listView1;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader12;
        private TabPage tabPage3;
        /// <summary>
        /// Log for the follow loop; sleepstate also writes here, even when the unfollow thread is
        /// the caller.
        /// </summary>
        private ListView listView3;
        private ColumnHeader columnHeader6;
        private ColumnHeader columnHeader7;
        private TabPage tabPage4;
        private ListView listView4;
        private ColumnHeader columnHeader8;
        private ColumnHeader columnHeader9;
        private TabPage tabPage5;
        private ListView listView5;
        private ColumnHeader columnHeader10;
        private ColumnHeader columnHeader11;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem autostartToolStripMenuItem;
        private ToolStripMenuItem startToolStripMenuItem;
        private ToolStripMenuItem autostartExitToolStripMenuItem;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem autoTwitterToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private TabPage tab;
        /// <summary>
        /// Log for the unfollow loop, shown on the tab captioned Auto Unfollow.
        /// </summary>
        private ListView listView2;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3; 
        /// <summary>
        /// Owns notifyIcon1 and contextMenuStrip1, which were created with it, so Dispose releases
        /// them together.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Disposes the designer container only when called from Dispose(), not from the finalizer,
        /// then lets the base Form release its own handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the five tabs, their two-column list views, the Autostart menu and the tray icon
        /// with its context menu; the Start, Autotwitter and Help items are created hidden, so the
        /// tray menu shows only Exit and the window opens only by double-clicking the icon.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoTwitter));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader12 = new System.Windows.Forms.ColumnHeader();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.listView3 = new System.Windows.Forms.ListView();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.listView4 = new System.Windows.Forms.ListView();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.listView5 = new System.Windows.Forms.ListView();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.autostartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autostartExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.autoTwitterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tab = new System.Windows.Forms.TabPage();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.listView2 = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.tab.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tab);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Controls.Add(this.tabPage5);
            this.tabControl1.Location = new System.Drawing.Point(12, 30);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(891, 385);
            this.tabControl1.TabIndex = 11;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.listView1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(883, 359);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Auto Tweet";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader12});
            this.listView1.Location = new System.Drawing.Point(6, 6);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(874, 350);
            this.listView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listView1.TabIndex = 6;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;

            // 
            // columnHeader1
            // 
            this.columnHeader1.Tag = "web";
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 450;
            // 
            // columnHeader12
            // 
            this.columnHeader12.Text = "Message";
            this.columnHeader12.Width = 287;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.listView3);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(883, 359);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Auto Follow";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // listView3
            // 
            this.listView3.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader7});
            this.listView3.Location = new System.Drawing.Point(0, 3);
            this.listView3.Name = "listView3";
            this.listView3.Size = new System.Drawing.Size(797, 273);
            this.listView3.TabIndex = 0;
            this.listView3.UseCompatibleStateImageBehavior = false;
            this.listView3.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Twitter Username";
            this.columnHeader6.Width = 652;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Status";
            this.columnHeader7.Width = 140;
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.listView4);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Size = new System.Drawing.Size(883, 359);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Errors";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // listView4
            // 
            this.listView4.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader8,
            this.columnHeader9});
            this.listView4.Location = new System.Drawing.Point(-4, 0);
            this.listView4.Name = "listView4";
            this.listView4.Size = new System.Drawing.Size(798, 283);
            this.listView4.TabIndex = 0;
            this.listView4.UseCompatibleStateImageBehavior = false;
            this.listView4.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Name";
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Error Message";
            this.columnHeader9.Width = 487;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.listView5);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(883, 359);
            this.tabPage5.TabIndex = 4;
            this.tabPage5.Text = "Process";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // listView5
            // 
            this.listView5.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader10,
            this.columnHeader11});
            this.listView5.Location = new System.Drawing.Point(1, -2);
            this.listView5.Name = "listView5";
            this.listView5.Size = new System.Drawing.Size(798, 283);
            this.listView5.TabIndex = 1;
            this.listView5.UseCompatibleStateImageBehavior = false;
            this.listView5.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Process Name";
            this.columnHeader10.Width = 173;
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Status";
            this.columnHeader11.Width = 487;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.autostartToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(942, 24);
            this.menuStrip1.TabIndex = 12;
            this.menuStrip1.Text = "menuStrip1";
            this.menuStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menuStrip1_ItemClicked);
            // 
            // autostartToolStripMenuItem
            // 
            this.autostartToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.autostartExitToolStripMenuItem});
            this.autostartToolStripMenuItem.Name = "autostartToolStripMenuItem";
            this.autostartToolStripMenuItem.Size = new System.Drawing.Size(68, 20);
            this.autostartToolStripMenuItem.Text = "Autostart";
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(98, 22);
            this.startToolStripMenuItem.Text = "Start";
            this.startToolStripMenuItem.Visible = false;
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // autostartExitToolStripMenuItem
            // 
            this.autostartExitToolStripMenuItem.Name = "autostartExitToolStripMenuItem";
            this.autostartExitToolStripMenuItem.Size = new System.Drawing.Size(98, 22);
            this.autostartExitToolStripMenuItem.Text = "Exit";
            this.autostartExitToolStripMenuItem.Click += new System.EventHandler(this.autostartExitToolStripMenuItem_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "TP";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.autoTwitterToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(135, 70);
            // 
            // autoTwitterToolStripMenuItem
            // 
            this.autoTwitterToolStripMenuItem.Name = "autoTwitterToolStripMenuItem";
            this.autoTwitterToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.autoTwitterToolStripMenuItem.Text = "Autotwitter";
            this.autoTwitterToolStripMenuItem.Visible = false;
            this.autoTwitterToolStripMenuItem.Click += new System.EventHandler(this.autoTwitterToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.helpToolStripMenuItem.Text = "Help";
            this.helpToolStripMenuItem.Visible = false;
            this.helpToolStripMenuItem.Click += new System.EventHandler(this.helpToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // tab
            // 
            this.tab.Controls.Add(this.listView2);
            this.tab.Location = new System.Drawing.Point(4, 22);
            this.tab.Name = "tab";
            this.tab.Size = new System.Drawing.Size(883, 359);
            this.tab.TabIndex = 5;
            this.tab.Text = "Auto Unfollow";
            this.tab.UseVisualStyleBackColor = true;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Twitter Username";
            this.columnHeader2.Width = 652;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Status";
            this.columnHeader3.Width = 140;
            // 
            // listView2
            // 
            this.listView2.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader4,
            this.columnHeader5});
            this.listView2.Location = new System.Drawing.Point(3, 0);
            this.listView2.Name = "listView2";
            this.listView2.Size = new System.Drawing.Size(860, 358);
            this.listView2.TabIndex = 13;
            this.listView2.UseCompatibleStateImageBehavior = false;
            this.listView2.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Twitter Username";
            this.columnHeader4.Width = 652;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Status";
            this.columnHeader5.Width = 140;
            // 
            // AutoTwitter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(942, 422);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.tabControl1);


            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AutoTwitter";
            this.Text = "AutoTwitter";
            this.Load += new System.EventHandler(this.AutoTwitter_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.tab.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        /// <summary>
        /// Page counter shared by followinglist_filter, followinglist, followercount and
        /// followingcount across the follow and unfollow threads; once it passes 100 the next of
        /// those calls runs sleepstate and sets it back to 0.
        /// </summary>
        private int apicall = 0;
        /// <summary>
        /// Pending follow log rows (username, fdate, clientid, ftype "F"); AutoFollow adds to it
        /// and Bulkinsert writes and empties it, using the schema defined in AutoTwitter_Load.
        /// </summary>
        DataTable follow = new DataTable();
        /// <summary>
        /// Pending unfollow log rows with the same four columns and ftype "UF"; filled by
        /// AutoUNFollow and emptied by UFBulkinsert.
        /// </summary>
        DataTable Unfollow = new DataTable();
        /// <summary>
        /// Screen names of accounts that follow the account being checked for unfollows, loaded
        /// by followerlist.
        /// </summary>
        DataTable follower_data = new DataTable();
        /// <summary>
        /// Screen names the unfollow account is following, loaded by followinglist; AutoUNFollow
        /// walks this table and looks each name up in follower_data.
        /// </summary>
        DataTable following_data = new DataTable();
        /// <summary>
        /// Screen names the current follow account already follows; followinglist_filter clears and
        /// reloads it per account, and AutoFollow appends each new follow so IsFollowing skips it
        /// later in the same pass.
        /// </summary>
        DataTable following_dataf = new DataTable();
        TwitterUser user = null;
        /// <summary>
        /// Last item created by updateList on the UI thread; a worker gets its own item back from
        /// Invoke instead.
        /// </summary>
        ListViewItem lt = null;
        /// <summary>
        /// Scratch row reused for every follow log entry before it is added to follow; AutoUNFollow,
        /// on its own thread, keeps its own.
        /// </summary>
        DataRow myNewRow;
        /// <summary>
        /// Value of the "tclient-id" resource entry; converted with Convert.ToInt64 for every query
        /// parameter and stored in the clientid column of log rows, so a non-numeric value makes
        /// those calls throw.
        /// </summary>
        string clientid;
        public AutoTwitter()
        {
            // Only builds the controls; the worker threads start from the Load handler, after the
            // tables and client id exist.
            InitializeComponent();
        }


        #region LoadSetting

        /// <summary>
        /// Handler of the hidden Start item: rereads the client id and starts one more Autotweet
        /// thread next to the one AutoTwitter_Load already started.
        /// </summary>
        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Enumerates every entry in the resource file; if "tclient-id" appears more than once,
            // the last one read is kept.
            ResourceReader rr = new ResourceReader(Application.StartupPath.ToString() + "//client.resources");
            IDictionaryEnumerator mysenum = rr.GetEnumerator();

            while (mysenum.MoveNext())
            {
                if (mysenum.Key.ToString() == "tclient-id")
                {
                    clientid = mysenum.Value.ToString();
                }

            }
            rr.Close();
            // Only slot 1 of this local ten-slot array is used, and the array goes out of scope
            // when the handler returns while the thread keeps running.
            Thread[] workerThreads = new Thread[10];
            ListViewItem msg = updateList(listView1, "autotweet", "started");
            workerThreads[1] = new Thread(() => { while (true) { Autotweet(); } });
            workerThreads[1].Name = "Autotweet";
            workerThreads[1].Start();
            // IsBackground may be set after Start; a background thread does not keep the process
            // alive once the foreground threads end.
            workerThreads[1].IsBackground = true;

        }
        #endregion

        #region AutoFollow
        /// <summary>
        /// One follow pass over every account of the client: it checks the follow ratio, then works
        /// through that account's keyword and user rows until the limits stop it, writes day counts
        /// back, flushes the follow log and waits five minutes; its thread then calls it again.
        /// </summary>
        public void AutoFollow()
        {
            DataSet ds = new DataSet();
            int count = 0;
            int dayfollowcount = 0;
            int error = 0;
            int kcount = 0;
            // Per-account daily cap compared with dayfollowcount, which starts from the stored day
            // count; for example a stored 140 leaves room for 10 follows before the check trips.
            int maxcount = 150;
            int daycount = 0;
            // Once set, this flag blocks every further follow for all remaining accounts and
            // keywords in the pass; only the assignments at the start of the next pass clear it.
            bool maxreach = false;
            ListViewItem lv1 = null;
            clsDatabase objUtil = null;
            clsUtility objMis = null;
            try
            {
                ds = new DataSet();
                count = 0;
                dayfollowcount = 0;
                error = 0;
                kcount = 0;
                maxcount = 150;
                daycount = 0;
                maxreach = false;
                lv1 = updateList(listView3, "Autofollow", "STARTED");
                objUtil = null;
                objMis = null;
                objUtil = new clsDatabase();
                objMis = new clsUtility();
                // Every clsDatabase use here follows the same order: clear leftover parameters,
                // add new ones, Open, fetch, Close.
                objUtil.DeleteStoreProcedureParams();

                objUtil.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, Convert.ToInt64(clientid));
                objUtil.Open();
                // Account rows for this client; the loop below reads their tuser, tpass, accid and
                // daycount columns.
                DataSet dsas = objUtil.GetDataSet("autofollow_twitteracc", "ree");
                objUtil.Close();

                for (int ds2 = 0; ds2 < dsas.Tables[0].Rows.Count; ds2++)
                {
                    // Follows this account has already made today, as stored by the
                    // Twitter_AfollowUpdate call at the end of the previous pass.
                    dayfollowcount = int.Parse(dsas.Tables[0].Rows[ds2]["daycount"].ToString());
                    Twitter tr = new Twitter(dsas.Tables[0].Rows[ds2]["tuser"].ToString(), dsas.Tables[0].Rows[ds2]["tpass"].ToString(), "app_source");

                    int followercount1 = 0;
                    int followingcount1 = 0;
                    int numkeysearchusers = 0;
                    int maxcountfollower = 0;
                    string pagination = null;

                    // Must run before any IsFollowing check, because it reloads following_dataf for
                    // this account; the following count below is then just its row count, with no
                    // second walk through the API.
                    followinglist_filter(dsas.Tables[0].Rows[ds2]["tuser"].ToString(), dsas.Tables[0].Rows[ds2]["tpass"].ToString());

                    followercount1 = followercount(dsas.Tables[0].Rows[ds2]["tuser"].ToString(), dsas.Tables[0].Rows[ds2]["tpass"].ToString());
                    followingcount1 = following_dataf.Rows.Count;
                    // Ratio gate: the account may follow more only if its followers reach 75% of
                    // its following, or if it follows 2000 or fewer. For 3000 following the bar is
                    // 2250, so 2400 followers pass and 2000 do not.
                    double p75 = 0.75 * Convert.ToInt64(followingcount1);
                    if (followercount1 >= p75 || followingcount1 <= 2000)
                    {
                        objUtil.DeleteStoreProcedureParams();
                        objUtil.AddStoreProcedureParam("@taccid", SqlDbType.BigInt, Convert.ToInt64(dsas.Tables[0].Rows[ds2]["accid"]));
                        objUtil.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, Convert.ToInt64(clientid));

                        objUtil.Open();
                        // Keyword and user rows for this account; the loop reads keyword, type,
                        // follow, keydaycount, kid, tuser and tpass from them.
                        DataSet dss = objUtil.GetDataSet("AutoFollow", "ree");
                        objUtil.Close();
                       

                        for (int ds1 = 0; ds1 < dss.Tables[0].Rows.Count; ds1++)
                        {
                            daycount = int.Parse(dss.Tables[0].Rows[ds1]["keydaycount"].ToString());
                            // Follows made for this row in this pass, compared with the row's
                            // follow column before each attempt.
                            kcount = 0;
                            lv1 = updateList(listView3, "autofollow", dss.Tables[0].Rows[ds1]["keyword"].ToString());
                            // Keyword rows: search results are read page by page and each author
                            // found there becomes a follow candidate.
                            if (dss.Tables[0].Rows[ds1]["type"].ToString() == "keyword")
                            {
                                // Cleared only here, not per page, so each ReadXml merges the next
                                // page into the same tables and rows from earlier pages stay while
                                // later ones are read.
                                ds.Clear();
                                // At most 10 result pages of 100 entries each, stopping early once
                                // maxreach is set.
                                for (int inc = 1; inc <= 10; inc++)
                                {
                                    if (maxreach == true)
                                    { break; }
                                    // The page's reader is closed, which gives its connection back: an
                                    // open one holds one of the two that all the workers share.
                                    using (XmlReader page = XmlReader.Create("http://search.twitter.com/search.atom?q=" + dss.Tables[0].Rows[ds1]["keyword"].ToString() + "&output=rss&rpp=100&page=" + inc, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                                    {
                                        ds.ReadXml(page);
                                    }
                                    // Rows of table 2 drive the loop, while the screen name is
                                    // read from table 4 at the same index, so the two tables are
                                    // assumed to line up row for row.
                                    for (int dst = 0; dst < ds.Tables[2].Rows.Count; dst++)
                                    {
                                        // Limit check before each candidate: either the account
                                        // cap of 150 is reached or daycount meets the follow
                                        // column; it logs the stop and sets maxreach, which ends
                                        // both the entry loop and the page loop.
                                        if (dayfollowcount == maxcount || daycount >= int.Parse(dss.Tables[0].Rows[ds1]["follow"].ToString()))
                                        {
                                            maxreach = true;
                                            lv1 = updateList(listView3, "autofollow", "Maximum Follow Reached-Autofollow stopped today");
                                        }
                                        if (maxreach == true)
                                        { break; }
                                      
                                            if (maxreach == false)
                                            {
                                                if (Convert.ToInt32(dss.Tables[0].Rows[ds1]["follow"]) >= kcount)
                                                {
                                                    // Removes the profile address prefix from the author
                                                    // link, leaving the bare screen name.
                                                    string name = ds.Tables[4].Rows[dst][1].ToString().Replace("http://twitter.com/", "");
                                                    if (name != null)
                                                    {

                                                        try
                                                        {
                                                            
                                                            // Uses the credentials stored on the keyword row,
                                                            // not those of the outer account row.
                                                            tr = new Twitter(dss.Tables[0].Rows[ds1]["tuser"].ToString(), dss.Tables[0].Rows[ds1]["tpass"].ToString(), "app_source");

                                                            string[] keyword = dss.Tables[0].Rows[ds1]["keyword"].ToString().Split(' ');

                                                            user = new TwitterUser();
                                                            user.ScreenName = name.ToString();
                                                            // IsFollowing returning true means this account
                                                            // already follows the name, so no API call is made
                                                            // and no counter moves.
                                                            if (!IsFollowing(user.ScreenName.ToString()))
                                                            {
                                                                // Only after FollowUser returns are the log row and
                                                                // the following_dataf row added and the four
                                                                // counters advanced together; if it throws, nothing
                                                                // is recorded.
                                                                tr.User.FollowUser(user);
                                                                myNewRow = follow.NewRow();
                                                                myNewRow["username"] = user.ScreenName.ToString();
                                                                myNewRow["fdate"] = DateTime.Now;
                                                                myNewRow["clientid"] = clientid;
                                                                myNewRow["ftype"] = "F";
                                                                follow.Rows.Add(myNewRow);
                                                                myNewRow = following_dataf.NewRow();
                                                                myNewRow["username"] = user.ScreenName.ToString();
                                                                following_dataf.Rows.Add(myNewRow);
                                                                count += 1;
                                                                dayfollowcount += 1;
                                                                kcount += 1;
                                                                daycount += 1;
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // error is set here and is only reset when a tuser
                                                            // row starts, so after one failure the
                                                            // Keyword-Following lines stop for the rest of the
                                                            // keyword rows in this pass.
                                                            error = 1;
                                                            lv1 = updateList(listView3, ex.Message.ToString(), "Error");
                                                        }
                                                    }

                                                    // count tracks follows since the last pause; the
                                                    // 101st follow triggers sleepstate, about 61
                                                    // minutes, before the next candidate.
                                                    if (count > 100)
                                                    {
                                                        lv1 = updateList(listView3, "autofollow", "sleep");
                                                        sleepstate();
                                                        count = 0;
                                                    }

                                                    if (error == 0)
                                                    {
                                                        lv1 = updateList(listView3, name.ToString(), "Keyword-Following");
                                                        error = 0;


                                                    }
                                                }
                                            }
                                        
                                    }

                                }
                            }


                            // User rows: the keyword column holds a screen name, which is followed
                            // first, and then that user's followers are walked as candidates.
                            if (dss.Tables[0].Rows[ds1]["type"].ToString() == "tuser")
                            {
                                error = 0;
                                kcount = 0;

                                string searchterm = dss.Tables[0].Rows[ds1]["keyword"].ToString();
                                // A value of a single space is skipped, and so are the follow
                                // attempts and the follower walk for that row.
                                if (searchterm != " ")
                                {
                                    lv1 = updateList(listView3, searchterm.ToString(), "User");
                                    try
                                    {
                                        // The break in the next step leaves the whole keyword-row
                                        // loop, so later rows of this account, and the
                                        // updatedaycount call for this row, are skipped once the
                                        // limit is reached.
                                        if (dayfollowcount == maxcount || daycount >= int.Parse(dss.Tables[0].Rows[ds1]["follow"].ToString()))
                                        {
                                            lv1 = updateList(listView3, "autofollow", "Maximum Follow Reached-Autofollow stopped today");
                                            maxreach = true;
                                        }
                                        if (maxreach == true)
                                        { break; }
                                       
                                            if (maxreach == false)
                                            {

                                                if (Convert.ToInt32(dss.Tables[0].Rows[ds1]["follow"]) >= kcount)
                                                {

                                                    try
                                                    {
                                                        tr = new Twitter(dss.Tables[0].Rows[ds1]["tuser"].ToString(), dss.Tables[0].Rows[ds1]["tpass"].ToString(), "app_source");

                                                        user = new TwitterUser();
                                                        user.ScreenName = searchterm.ToString();
                                                        // Follows the named user itself unless
                                                        // following_dataf already lists them, with the same
                                                        // bookkeeping as in the keyword branch.
                                                        if (!IsFollowing(user.ScreenName.ToString()))
                                                        {
                                                            tr.User.FollowUser(user);
                                                            myNewRow = follow.NewRow();
                                                            myNewRow["username"] = user.ScreenName.ToString();
                                                            myNewRow["fdate"] = DateTime.Now;
                                                            myNewRow["clientid"] = clientid;
                                                            myNewRow["ftype"] = "F";
                                                            follow.Rows.Add(myNewRow);
                                                            myNewRow = following_dataf.NewRow();
                                                            myNewRow["username"] = user.ScreenName.ToString();
                                                            following_dataf.Rows.Add(myNewRow);
                                                            dayfollowcount += 1;
                                                            count += 1;
                                                            kcount += 1;
                                                            daycount += 1;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        lv1 = updateList(listView3, ex.Message.ToString(), "Error");
                                                    }

                                                }

                                                if (error == 0)
                                                {
                                                    lv1 = updateList(listView3, searchterm.ToString(), "Tuser-Following");
                                                }

                                                int cursor = -1;

                                                // Cursor -1 requests the first page of the named
                                                // user's followers; each later request uses the
                                                // NextCursor of the page before it.
                                                TwitterParameters parameters = new TwitterParameters();
                                                parameters.Add(TwitterParameterNames.ScreenName, user.ScreenName);
                                                parameters.Add(TwitterParameterNames.CursorPosition, -1);


                                                TwitterUserCollection targetObj;

                                                do
                                                {

                                                    // Each call fetches one page of followers, with tr
                                                    // still holding the client created for this row.
                                                    targetObj = tr.User.Followers(parameters);
                                                    if (targetObj.Count > 0)
                                                    {
                                                        foreach (TwitterUser u in targetObj)
                                                        {
                                                            if (maxreach == false)
                                                            {
                                                                if (Convert.ToInt32(dss.Tables[0].Rows[ds1]["follow"]) >= kcount)
                                                                {
                                                                    try
                                                                    {
                                                                        // Checked before each follower, so a limit reached
                                                                        // in the middle of a page ends that page at once.
                                                                        if (dayfollowcount == maxcount || daycount >= int.Parse(dss.Tables[0].Rows[ds1]["follow"].ToString()))
                                                                        {
                                                                            maxreach = true;
                                                                            lv1 = updateList(listView3, "autofollow", "Maximum Follow Reached-Autofollow stopped today");
                                                                            break;
                                                                        }
                                                                       
                                                                            if (maxreach == false)
                                                                            {
                                                                                user = new TwitterUser();
                                                                                // The screen name is taken from the TwitterUser's
                                                                                // ToString result.
                                                                                user.ScreenName = u.ToString();
                                                                                if (!IsFollowing(user.ScreenName.ToString()))
                                                                                {
                                                                                    tr.User.FollowUser(user);
                                                                                    myNewRow = follow.NewRow();
                                                                                    myNewRow["username"] = user.ScreenName.ToString();
                                                                                    myNewRow["fdate"] = DateTime.Now;
                                                                                    myNewRow["clientid"] = clientid;
                                                                                    myNewRow["ftype"] = "F";
                                                                                    follow.Rows.Add(myNewRow);
                                                                                    myNewRow = following_dataf.NewRow();
                                                                                    myNewRow["username"] = user.ScreenName.ToString();
                                                                                    following_dataf.Rows.Add(myNewRow);
                                                                                    dayfollowcount += 1;
                                                                                    count += 1;
                                                                                    kcount += 1;
                                                                                    daycount += 1;


                                                                                }
                                                                            }
                                                                        
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        lv1 = updateList(listView3, ex.Message.ToString(), "Error");
                                                                    }

                                                                }

                                                                if (error == 0)
                                                                {
                                                                    lv1 = updateList(listView3, u.ToString(), "Tuser-Following-Following");
                                                                }



                                                                // Same pause rule as in the keyword branch: more
                                                                // than 100 follows since the last pause means about
                                                                // an hour of sleep.
                                                                if (count > 100)
                                                                {
                                                                    count = 0;
                                                                    lv1 = updateList(listView3, "autofollow", "sleep");
                                                                    sleepstate();
                                                                }

                                                                // A second check after each candidate; once maxreach
                                                                // is set, no more follows happen, but the do loop
                                                                // still requests pages until an empty page or an
                                                                // exception ends it.
                                                                if (dayfollowcount == maxcount || daycount >= int.Parse(dss.Tables[0].Rows[ds1]["follow"].ToString()))
                                                                {
                                                                    maxreach = true;
                                                                    lv1 = updateList(listView3, "autofollow", "Maximum Follow Reached-Autofollow stopped today");
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    { break; }


                                                    // Moves the cursor to the next page for the
                                                    // following request.
                                                    parameters[TwitterParameterNames.CursorPosition] = targetObj.NextCursor;
                                                }
                                                while (true);
                                            }
                                        
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception in this branch, including one from paging,
                                        // ends the row without a log line.
                                        error = 0;
                                    }
                                }
                                if (count > 100)
                                {
                                    count = 0;
                                    lv1 = updateList(listView3, "autofollow", "sleep");
                                    sleepstate();
                                }

                            }
                            // Writes the row's daycount back through keyword_update so the next
                            // pass continues from it.
                            lv1 = updateList(listView3, "autofollow", "Keyword update");
                            updatedaycount(Convert.ToInt32(dss.Tables[0].Rows[ds1]["kid"]), daycount);


                        }

                    }
                    else
                    {
                        // Gate failed: this account makes no follows in this pass, but its day
                        // count is still written below.
                        ListViewItem msg = updateList(listView3, "Autofollow", "The twitter account doesn't have 75% of people following");
                    }
                    ds = new DataSet();
                     objUtil = null;
                     objMis = null;
                     objUtil = new clsDatabase();
                     objMis = new clsUtility();
                    objUtil.DeleteStoreProcedureParams();
                    objUtil.Open();
                    // Stores the account's dayfollowcount through Twitter_AfollowUpdate, which is
                    // where the daycount read at the start of the next pass comes from.
                    objUtil.AddStoreProcedureParam("@taccid", SqlDbType.BigInt, dsas.Tables[0].Rows[ds2]["accid"].ToString());
                    objUtil.AddStoreProcedureParam("@daycount", SqlDbType.BigInt, dayfollowcount);

                    ds = objUtil.GetDataSet("Twitter_AfollowUpdate", "twitter acc");
                    objUtil.Close();

                }
                ListViewItem msg1 = updateList(listView3, "Autofollow", "end-sleep mode");
                // Flushes the follow log only if this pass added rows; Bulkinsert also empties the
                // table.
                if (follow.Rows.Count > 0)
                {
                    ListViewItem msg2 = updateList(listView3, "Autofollow", "Update History of follower");
                    Bulkinsert();
                }
                // Waits 300000 ms (5 minutes), then returns to its thread for the next pass, which
                // resets all locals and re-reads accounts and keywords.
                System.Threading.Thread.Sleep(300000);
            }
            catch (Exception ex)
            {
                // Any exception not caught further in aborts the rest of the pass; rows already in
                // follow are not written here and wait for the next successful Bulkinsert.
                lv1 = updateList(listView3, ex.Message.ToString(), "Error");
                System.Threading.Thread.Sleep(300000);
            }
        }

        /// <summary>
        /// Saves a keyword row's day count through keyword_update; any failure is swallowed, so the
        /// row keeps its old count.
        /// </summary>
        public void updatedaycount(int kid, int daycount)
        {
            try
            {
                clsDatabase objUtil = null;
                clsUtility objMis = null;
                objUtil = new clsDatabase();
                objMis = new clsUtility();
                objUtil.DeleteStoreProcedureParams();

                objUtil.Open();
                objUtil.AddStoreProcedureParam("@kid", SqlDbType.BigInt, kid);
                objUtil.AddStoreProcedureParam("@daycount", SqlDbType.BigInt, daycount);
                objUtil.ExecuteStoreProcedureNonQuery("keyword_update");
                objUtil.Close();

            }
            catch (Exception ex)
            { }

        }

        /// <summary>
        /// Clears follower_data, then loads every follower of the given account, page by page from
        /// cursor -1 until an empty page; an exception is passed on to the caller, so a partial
        /// list is never taken for the whole.
        /// </summary>
        public void followerlist(string username, string password)
        {
            try
            {
                follower_data.Rows.Clear();
                int j = 0;
                // Uses the two-argument constructor, unlike the worker loops, which pass
                // "app_source" as a third argument.
                Twitter tr = new Twitter(username, password);

                TwitterParameters parameters = new TwitterParameters();


                int cursor = -1;

                TwitterUserCollection targetObj;

                parameters.Add(TwitterParameterNames.CursorPosition, cursor);

                do
                {
                    // Paces by its own page counter j rather than the shared apicall counter.
                    if (j > 100)
                    {
                        sleepstate();
                    }
                    targetObj = tr.User.Followers(parameters);
                    if (targetObj.Count > 0)
                    {
                        foreach (TwitterUser u in targetObj)
                        {
                            DataRow myNewRow2 = follower_data.NewRow();
                            myNewRow2["username"] = u.ScreenName.ToString();
                            follower_data.Rows.Add(myNewRow2);
                        }
                    }
                    else
                    { break; }
                    j++;
                    parameters[TwitterParameterNames.CursorPosition] = targetObj.NextCursor;

                }
                while (true);
            }
            catch (Exception ex)
            { throw; }
        }

        /// <summary>
        /// Pauses the calling thread: num runs from 0 to 60 with a 60000 ms sleep each time and the
        /// loop stops at 61, so the pause lasts 61 minutes.
        /// </summary>
        public void sleepstate()
        {
            try
            {
                int num = 0;
                ListViewItem msg = updateList(listView3, "Autofollow", "sleep state due to  api call limit");
                while (true)
                {

                    if (num > 60)
                    { break; }
                    System.Threading.Thread.Sleep(60000);
                    num++;


                }

            }
            catch (Exception ex)
            { }

        }
        /// <summary>
        /// Clears following_dataf, then loads every account the given user follows, page by page
        /// from cursor -1 until an empty page; an exception leaves it with the pages read so far,
        /// which IsFollowing then uses.
        /// </summary>
        public void followinglist_filter(string username, string password)
        {
            try
            {
                following_dataf.Rows.Clear();
                Twitter tr = new Twitter(username, password);

                TwitterParameters parameters = new TwitterParameters();


                int cursor = -1;

                TwitterUserCollection targetObj;


                parameters.Add(TwitterParameterNames.CursorPosition, cursor);

                do
                {
                    // Shared pacing: after more than 100 page requests on either worker thread,
                    // the next caller sleeps about an hour and resets the counter.
                    if (apicall > 100)
                    {
                        sleepstate();
                        apicall = 0;
                    }
                    targetObj = tr.User.Friends(parameters);
                    if (targetObj.Count > 0)
                    {
                        foreach (TwitterUser u in targetObj)
                        {
                            DataRow myNewRow2 = following_dataf.NewRow();
                            myNewRow2["username"] = u.ScreenName.ToString();
                            following_dataf.Rows.Add(myNewRow2);
                        }
                    }
                    else
                    { break; }
                    apicall++;
                    parameters[TwitterParameterNames.CursorPosition] = targetObj.NextCursor;

                }
                while (true);

            }
            catch (Exception ex)
            { }

        }
        /// <summary>
        /// Same paging as followinglist_filter, clearing and loading following_data.
        /// </summary>
        public void followinglist(string username, string password)
        {
            try
            {
                following_data.Rows.Clear();
                Twitter tr = new Twitter(username, password);

                TwitterParameters parameters = new TwitterParameters();


                int cursor = -1;

                TwitterUserCollection targetObj;

                parameters.Add(TwitterParameterNames.CursorPosition, cursor);

                do
                {
                    if (apicall > 100)
                    {
                        sleepstate();
                        apicall = 0;
                    }
                    targetObj = tr.User.Friends(parameters);
                    if (targetObj.Count > 0)
                    {
                        foreach (TwitterUser u in targetObj)
                        {
                            DataRow myNewRow2 = following_data.NewRow();
                            myNewRow2["username"] = u.ScreenName.ToString();
                            following_data.Rows.Add(myNewRow2);
                        }
                    }
                    else
                    { break; }
                    apicall++;
                    parameters[TwitterParameterNames.CursorPosition] = targetObj.NextCursor;

                }
                while (true);

            }
            catch (Exception ex)
            { }

        }

        /// <summary>
        /// Counts followers by summing page sizes until an empty page; for pages of 100, 100 and 37
        /// followed by an empty one it returns 237. An exception returns the partial sum, so a
        /// failed first call returns 0.
        /// </summary>
        public int followercount(string username, string password)
        {
            int num = 0;
            try
            {
                Twitter tr = new Twitter(username, password);

                TwitterParameters parameters = new TwitterParameters();


                int cursor = -1;

                TwitterUserCollection targetObj;

                parameters.Add(TwitterParameterNames.CursorPosition, cursor);

                do
                {
                    if (apicall > 100)
                    {
                        sleepstate();
                        apicall = 0;
                    }
                    targetObj = tr.User.Followers(parameters);
                    if (targetObj.Count > 0)
                    {
                        num = num + targetObj.Count;
                    }
                    else
                    { break; }
                    apicall++;
                    parameters[TwitterParameterNames.CursorPosition] = targetObj.NextCursor;

                }
                while (true);

            }
            catch (Exception ex)
            { }
            return num;

        }

        /// <summary>
        /// Counts the accounts the user follows the same way, by summing the sizes of Friends
        /// pages, and returns the partial sum on error.
        /// </summary>
        public int followingcount(string username, string password)
        {
            int num = 0;
            try
            {
                Twitter tr = new Twitter(username, password);

                TwitterParameters parameters = new TwitterParameters();


                int cursor = -1;

                TwitterUserCollection targetObj;

                parameters.Add(TwitterParameterNames.CursorPosition, cursor);

                do
                {
                    if (apicall > 100)
                    {
                        sleepstate();
                        apicall = 0;
                    }
                    targetObj = tr.User.Friends(parameters);
                    if (targetObj.Count > 0)
                    {
                        num = num + targetObj.Count;
                    }
                    else
                    { break; }
                    apicall++;
                    parameters[TwitterParameterNames.CursorPosition] = targetObj.NextCursor;

                }
                while (true);


            }
            catch (Exception ex)
            { }
            return num;

        }
        #endregion

        #region AutoUnfollow
        /// <summary>
        /// One unfollow pass over the client's accounts: for each, it loads followers and
        /// following, unfollows up to the daily cap of names with no match among the followers,
        /// then flushes the log and waits; its thread then calls it for the next pass.
        /// </summary>
        public void AutoUNFollow()
        {
            ListViewItem msg = null;
            try
            {
                DataSet ds = new DataSet();
                int num = -1;
                int num1 = -1;
                int i = 0;
                // Cap on unfollows per account per pass; i counts them and is reset for each
                // account.
                int dayunfollow = 50;
                msg = updateList(listView2, "Autounfollow", "STARTED");
                updateListItem(listView2, msg, "Started");
                clsDatabase objUtil = null;
                clsUtility objMis = null;
                objUtil = new clsDatabase();
                objMis = new clsUtility();
                objUtil.DeleteStoreProcedureParams();

                objUtil.Open();
                objUtil.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, Convert.ToInt64(clientid));

                // Account rows for the unfollow loop, read for their tuser and tpass columns.
                DataSet dasd = objUtil.GetDataSet("AutoUNfollow_twitteracc", "ree");
                objUtil.Close();

                for (int ds1 = 0; ds1 < dasd.Tables[0].Rows.Count; ds1++)
                {
                    // 0 means no follow-back has been found yet for the current name, 1 means one
                    // has; it is reset after each name.
                    int duncount = 0;
                    i = 0;
                    Twitter tr = new Twitter(dasd.Tables[0].Rows[ds1]["tuser"].ToString(), dasd.Tables[0].Rows[ds1]["tpass"].ToString(), "app_source");

                    // Both lists must be loaded before the comparison; a failed follower load
                    // throws into the catch below, since a missing follower row would make its
                    // name look like a non-follower.
                    followerlist(dasd.Tables[0].Rows[ds1]["tuser"].ToString(), dasd.Tables[0].Rows[ds1]["tpass"].ToString());

                    followinglist(dasd.Tables[0].Rows[ds1]["tuser"].ToString(), dasd.Tables[0].Rows[ds1]["tpass"].ToString());

                    msg = updateList(listView2, "acount - " + dasd.Tables[0].Rows[ds1]["tuser"].ToString(), "started");
                    updateListItem(listView2, msg, "completed");
                    for (int rj = 0; rj < following_data.Rows.Count; rj++)
                    {
                        if (i < dayunfollow)
                        {
                            // Linear scan; after the first match duncount stays 1. For name a and
                            // followers b, a, c: b gives 0, a gives 1, and c is not compared, so a
                            // is kept.
                            for (int lj1 = 0; lj1 < follower_data.Rows.Count; lj1++)
                            {
                                if (duncount != 1)
                                {
                                    if (follower_data.Rows[lj1]["username"].ToString() == following_data.Rows[rj]["username"].ToString())
                                    {
                                        duncount = 1;
                                    }
                                    else
                                    {
                                        duncount = 0;
                                    }
                                }
                            }

                            // No matching follower found, so the name is unfollowed if the cap
                            // still allows.
                            if (duncount == 0)
                            {

                                if (i < dayunfollow)
                                {
                                    TwitterUser useru = new TwitterUser();
                                    useru.ScreenName = following_data.Rows[rj]["username"].ToString();
                                    // An exception here ends the whole pass in the catch below,
                                    // skipping the remaining names and accounts.
                                    tr.User.UnFollowUser(useru);
                                    DataRow myNewRow = Unfollow.NewRow();
                                    myNewRow["username"] = following_data.Rows[rj]["username"].ToString();
                                    myNewRow["fdate"] = DateTime.Now;
                                    myNewRow["clientid"] = clientid;
                                    myNewRow["ftype"] = "UF";
                                    Unfollow.Rows.Add(myNewRow);
                                    i++;
                                    msg = updateList(listView2, "Unfollow - " + following_data.Rows[rj]["username"].ToString(), "started");
                                    updateListItem(listView2, msg, "completed");
                                }
                            }
                            // Reset so the next name is checked from scratch.
                            duncount = 0;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // On error, waits 500000 ms (about 8 minutes 20 seconds) and returns to its thread,
                // which starts again without flushing the unfollow log.
                System.Threading.Thread.Sleep(500000);
                return;
            }
            // Writes and empties the unfollow log after a pass that ran to its end.
            UFBulkinsert();
            System.Threading.Thread.Sleep(500000);
            msg = updateList(listView2, "autoUnfollow - ", "sleepmode");
        }
        #endregion
        #region AutoTweet
        /// <summary>
        /// One posting pass: fetches the client's queued rows and posts a row's tweets text with
        /// that row's credentials, pausing 30 seconds after the attempt; its thread then calls it
        /// for the next pass.
        /// </summary>
        public void Autotweet()
        {

            try
            {
                clsDatabase objUtil = null;
                clsUtility objMis = null;
                objUtil = new clsDatabase();
                objMis = new clsUtility();
                objUtil.DeleteStoreProcedureParams();

                objUtil.Open();
                objUtil.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, Convert.ToInt64(clientid));

                // Queue rows carrying tuser, tpass and tweets columns.
                DataSet ds2 = objUtil.GetDataSet("AutoTweet", "ree");
                objUtil.Close();

                if (ds2.Tables[0].Rows.Count > 0)
                {
                    // Reads rows by index 0 to 4; if fewer rows exist, the out-of-range access
                    // throws into the catch below, which logs it and retries.
                    for (int sz = 0; sz < 5; sz++)
                    {
                        Twitter tr = new Twitter(ds2.Tables[0].Rows[sz]["tuser"].ToString(), ds2.Tables[0].Rows[sz]["tpass"].ToString(), "app_source");
                        ListViewItem lv1 = updateList(listView1, "autotweet", "posting tweet");
                        // Posts the text; the list item created just before is then updated so its
                        // second column shows the text that was sent.
                        tr.Status.Update(ds2.Tables[0].Rows[sz]["tweets"].ToString());
                        updateListItem(listView1, lv1, ds2.Tables[0].Rows[sz]["tweets"].ToString());
                        lv1 = updateList(listView1, "Autotweet", "sleep mode");
                        System.Threading.Thread.Sleep(30000);
                        // Returning ends the pass; the next one queries the queue again before
                        // anything further is posted, so the loop does not move on to row 1.
                        return;

                    }
                }
                ListViewItem lv;
                // Reached when the queue is empty: logs sleep mode and waits 30 seconds before the
                // next pass queries again.
                lv = updateList(listView1, "Autotweet", "sleep mode");
                System.Threading.Thread.Sleep(30000);

            }
            catch (Exception ex)
            {
                // Any failure, from the query or the post, is logged with its message and retried
                // after the same 30-second wait.
                ListViewItem lv1 = updateList(listView1, ex.Message.ToString(), "Error-Went to Sleepmode");
                System.Threading.Thread.Sleep(30000);
            }
        }


        #endregion
        #region ListUpdate
        /// <summary>
        /// Signatures match updateList, updateListItem and deleteListItem so each can re-invoke
        /// itself on the UI thread through Control.Invoke.
        /// </summary>
        private delegate ListViewItem updateListDelegate(ListView ct, string url, string status);
        delegate void updateListItemDelegate(ListView ct, ListViewItem it, string status);
        delegate void deleteListItemDelegate(ListView ct, ListViewItem it);

        /// <summary>
        /// Sets the second column of an existing item; a worker-thread call is passed to the UI
        /// thread through Invoke and waits for it, and a null item is ignored.
        /// </summary>
        private void updateListItem(ListView ct, ListViewItem it, string status)
        {
            if (ct.InvokeRequired)
            {
                updateListItemDelegate d = new updateListItemDelegate(updateListItem);
                ct.Invoke(d, new object[] { ct, it, status });
            }
            else
            {
                if (it != null)
                {
                    it.SubItems[1].Text = status;
                }
            }
        }


        /// <summary>
        /// Adds a log line whose first column is url and second is status, marshalling to the UI
        /// thread when needed; a worker gets the new item back as the value that Invoke returns.
        /// </summary>
        private ListViewItem updateList(ListView ct, string url, string status)
        {
            if (ct.InvokeRequired)
            {
                updateListDelegate d = new updateListDelegate(updateList);
                return (ListViewItem)ct.Invoke(d, new object[] { ct, url, status });
            }
            else
            {
                lt = ct.Items.Add(url);
                // The item's Name is also the url text, so several items can share one name.
                lt.Name = url;
                // "crawling" becomes a third subitem; the list views have only two columns, so it
                // is stored but not shown.
                string[] substring = { status, "crawling" };
                lt.SubItems.AddRange(substring);

            }
            return lt;
        }

        /// <summary>
        /// Removes an item on the UI thread, marshalling the same way; a null item is ignored.
        /// </summary>
        private void deleteListItem(ListView ct, ListViewItem it)
        {
            if (ct.InvokeRequired)
            {
                deleteListItemDelegate d = new deleteListItemDelegate(deleteListItem);
                ct.Invoke(d, new object[] { ct, it });
            }
            else
            {
                if (it != null)
                {
                    it.Remove();
                }
            }
        }

        #endregion

        #region Load

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr window, int index, int value);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr window, int index);

        /// <summary>
        /// Win32 extended-style index and bits used with GetWindowLong and SetWindowLong; the
        /// tool-window style keeps the form out of the taskbar and the Alt+Tab list.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x80;
        const int WS_EX_APPWINDOW = 0x40000;

        /// <summary>
        /// Startup: hides the window, defines the log and name tables, reads the client id and
        /// starts the three worker threads; any exception is swallowed, so a missing resource file
        /// leaves no workers running.
        /// </summary>
        private void AutoTwitter_Load(object sender, EventArgs e)
        {
            try
            {

                WindowState = FormWindowState.Minimized;
                this.Visible = false;
                this.ShowInTaskbar = false;
                // Reads the current extended style and adds the tool-window bit, keeping the other
                // bits as they are.
                int windowStyle = GetWindowLong(this.Handle, GWL_EXSTYLE);
                SetWindowLong(this.Handle, GWL_EXSTYLE, windowStyle | WS_EX_TOOLWINDOW);

                // Schemas must exist before the threads start, since the workers add rows by
                // column name; the four log columns line up with the ordinal mappings in
                // Bulkinsert and UFBulkinsert.
                follow.Columns.Add(new DataColumn("username", typeof(string)));
                follow.Columns.Add(new DataColumn("fdate", typeof(DateTime)));
                follow.Columns.Add(new DataColumn("clientid", typeof(Int64)));
                follow.Columns.Add(new DataColumn("ftype", typeof(string)));


                Unfollow.Columns.Add(new DataColumn("username", typeof(string)));
                Unfollow.Columns.Add(new DataColumn("fdate", typeof(DateTime)));
                Unfollow.Columns.Add(new DataColumn("clientid", typeof(Int64)));
                Unfollow.Columns.Add(new DataColumn("ftype", typeof(string)));


                follower_data.Columns.Add(new DataColumn("username", typeof(string)));
                following_data.Columns.Add(new DataColumn("username", typeof(string)));
                following_dataf.Columns.Add(new DataColumn("username", typeof(string)));


                // Same lookup as in the Start handler: the last "tclient-id" entry in
                // client.resources becomes clientid.
                ResourceReader rr = new ResourceReader(Application.StartupPath.ToString() + "//client.resources");
                IDictionaryEnumerator mysenum = rr.GetEnumerator();

                while (mysenum.MoveNext())
                {
                    if (mysenum.Key.ToString() == "tclient-id")
                    {
                        clientid = mysenum.Value.ToString();
                    }

                }
                rr.Close();

                // Starts posting, unfollowing and following in that order; each thread runs its
                // method's passes in an endless loop, and all three share the fields above.
                Thread[] workerThreads = new Thread[10];
                workerThreads[1] = new Thread(() => { while (true) { Autotweet(); } });
                workerThreads[1].Name = "Autotweet";
                workerThreads[1].Start();
                workerThreads[1].IsBackground = true;


                workerThreads[3] = new Thread(() => { while (true) { AutoUNFollow(); } });
                workerThreads[3].Name = "AutoUnfollow";
                workerThreads[3].Start();
                workerThreads[3].IsBackground = true;


                workerThreads[2] = new Thread(() => { while (true) { AutoFollow(); } });
                workerThreads[2].Name = "Autofollow";
                workerThreads[2].Start();
                workerThreads[2].IsBackground = true;

            }
            catch (Exception ex)
            {
            }
        }
        #endregion

        #region Filters

        /// <summary>
        /// Checks whether uname is among the accounts the current follow account
        /// already follows, by a linear scan of following_dataf; a hit logs a line to listView3 and
        /// returns true.
        /// </summary>
        public bool IsFollowing(string uname)
        {
            bool result = false;
            try
            {

                for (int dt = 0; dt < following_dataf.Rows.Count; dt++)
                {
                    if (following_dataf.Rows[dt]["username"].ToString() == uname)
                    {
                        result = true;
                        ListViewItem mss = updateList(listView3, "Autofollow", "User Already Exits");
                    }
                    if (result)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ListViewItem lt = updateList(listView3, "autofollow", ex.Message.ToString());
            }

            return result;

        }

        #endregion

        #region Process
        private void menuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }
        #endregion

        #region task
        /// <summary>
        /// Double-clicking the tray icon shows the hidden window.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Show();
        }
        /// <summary>
        /// Handler of the hidden Autotwitter item: maximizes the window and makes it visible.
        /// </summary>
        private void autoTwitterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Maximized;
            this.Visible = true;
        }

        private void helpToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Bulk-copies the follow log into tweet_aflog using the connection string in appSettings
        /// "connection", then empties the table.
        /// </summary>
        public void Bulkinsert()
        {
            string connectionString = ConfigurationManager.AppSettings["connection"];
            SqlBulkCopy bulkCopy = new SqlBulkCopy(connectionString);
            bulkCopy.DestinationTableName = "tweet_aflog";
            // Maps by ordinal, so username, fdate, clientid and ftype go into the first four
            // columns of tweet_aflog in that order.
            bulkCopy.ColumnMappings.Add(0, 0);
            bulkCopy.ColumnMappings.Add(1, 1);
            bulkCopy.ColumnMappings.Add(2, 2);
            bulkCopy.ColumnMappings.Add(3, 3);

            // If the write throws, the exception goes to the caller and the rows stay in follow
            // for a later call.
            bulkCopy.WriteToServer(follow);
            lock (follow)
            {
                follow.Rows.Clear();
            }
        }

        /// <summary>
        /// Same copy for the unfollow log; both logs go to tweet_aflog and are told apart by ftype
        /// "F" and "UF".
        /// </summary>
        public void UFBulkinsert()
        {
            string connectionString = ConfigurationManager.AppSettings["connection"];
            SqlBulkCopy bulkCopy = new SqlBulkCopy(connectionString);
            bulkCopy.DestinationTableName = "tweet_aflog";
            bulkCopy.ColumnMappings.Add(0, 0);
            bulkCopy.ColumnMappings.Add(1, 1);
            bulkCopy.ColumnMappings.Add(2, 2);
            bulkCopy.ColumnMappings.Add(3, 3);

            bulkCopy.WriteToServer(Unfollow);
            lock (Unfollow)
            {
                Unfollow.Rows.Clear();
            }
        }


        /// <summary>
        /// Tray Exit hides the window and the tray icon; it does not close the form or stop the
        /// worker threads.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Hide();
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// The Exit item of the Autostart menu only hides the window, leaving the tray icon and the
        /// workers running.
        /// </summary>
        private void autostartExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Hide();
        }
        #endregion
    }
}
