namespace NetEmailValidationDemo
{
    partial class frmMain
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
            this.splitter = new System.Windows.Forms.SplitContainer();
            this.tblUpper = new System.Windows.Forms.TableLayoutPanel();
            this.pnlBadEmails = new System.Windows.Forms.Panel();
            this.grpBadEmails = new System.Windows.Forms.GroupBox();
            this.txtBadEmails = new System.Windows.Forms.TextBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.btnCopyBad = new System.Windows.Forms.Button();
            this.btnPasteBad = new System.Windows.Forms.Button();
            this.pnlGoodEmails = new System.Windows.Forms.Panel();
            this.grpGoodEmails = new System.Windows.Forms.GroupBox();
            this.txtGoodEmails = new System.Windows.Forms.TextBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btnCopyGood = new System.Windows.Forms.Button();
            this.btnPasteGood = new System.Windows.Forms.Button();
            this.pnlEmailList = new System.Windows.Forms.Panel();
            this.grpEmailList = new System.Windows.Forms.GroupBox();
            this.txtEmailList = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnCopyEmail = new System.Windows.Forms.Button();
            this.btnPasteEmail = new System.Windows.Forms.Button();
            this.tblLower = new System.Windows.Forms.TableLayoutPanel();
            this.pnlLog = new System.Windows.Forms.Panel();
            this.grpLog = new System.Windows.Forms.GroupBox();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.pnlProgress = new System.Windows.Forms.Panel();
            this.grpProcess = new System.Windows.Forms.GroupBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.bar = new System.Windows.Forms.ProgressBar();
            this.btnProcess = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.importToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.registerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.splitter.Panel1.SuspendLayout();
            this.splitter.Panel2.SuspendLayout();
            this.splitter.SuspendLayout();
            this.tblUpper.SuspendLayout();
            this.pnlBadEmails.SuspendLayout();
            this.grpBadEmails.SuspendLayout();
            this.panel3.SuspendLayout();
            this.pnlGoodEmails.SuspendLayout();
            this.grpGoodEmails.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pnlEmailList.SuspendLayout();
            this.grpEmailList.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tblLower.SuspendLayout();
            this.pnlLog.SuspendLayout();
            this.grpLog.SuspendLayout();
            this.pnlProgress.SuspendLayout();
            this.grpProcess.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitter
            // 
            this.splitter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitter.Location = new System.Drawing.Point(0, 24);
            this.splitter.Name = "splitter";
            this.splitter.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitter.Panel1
            // 
            this.splitter.Panel1.Controls.Add(this.tblUpper);
            // 
            // splitter.Panel2
            // 
            this.splitter.Panel2.Controls.Add(this.tblLower);
            this.splitter.Size = new System.Drawing.Size(736, 448);
            this.splitter.SplitterDistance = 224;
            this.splitter.TabIndex = 2;
            // 
            // tblUpper
            // 
            this.tblUpper.ColumnCount = 3;
            this.tblUpper.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tblUpper.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tblUpper.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tblUpper.Controls.Add(this.pnlBadEmails, 2, 0);
            this.tblUpper.Controls.Add(this.pnlGoodEmails, 1, 0);
            this.tblUpper.Controls.Add(this.pnlEmailList, 0, 0);
            this.tblUpper.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tblUpper.Location = new System.Drawing.Point(0, 0);
            this.tblUpper.Name = "tblUpper";
            this.tblUpper.RowCount = 1;
            this.tblUpper.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblUpper.Size = new System.Drawing.Size(734, 222);
            this.tblUpper.TabIndex = 0;
            // 
            // pnlBadEmails
            // 
            this.pnlBadEmails.Controls.Add(this.grpBadEmails);
            this.pnlBadEmails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBadEmails.Location = new System.Drawing.Point(493, 5);
            this.pnlBadEmails.Margin = new System.Windows.Forms.Padding(5);
            this.pnlBadEmails.Name = "pnlBadEmails";
            this.pnlBadEmails.Padding = new System.Windows.Forms.Padding(5);
            this.pnlBadEmails.Size = new System.Drawing.Size(236, 212);
            this.pnlBadEmails.TabIndex = 2;
            // 
            // grpBadEmails
            // 
            this.grpBadEmails.Controls.Add(this.txtBadEmails);
            this.grpBadEmails.Controls.Add(this.panel3);
            this.grpBadEmails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpBadEmails.Location = new System.Drawing.Point(5, 5);
            this.grpBadEmails.Name = "grpBadEmails";
            this.grpBadEmails.Padding = new System.Windows.Forms.Padding(5);
            this.grpBadEmails.Size = new System.Drawing.Size(226, 202);
            this.grpBadEmails.TabIndex = 1;
            this.grpBadEmails.TabStop = false;
            this.grpBadEmails.Text = "Bad Emails";
            // 
            // txtBadEmails
            // 
            this.txtBadEmails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtBadEmails.Location = new System.Drawing.Point(5, 18);
            this.txtBadEmails.Multiline = true;
            this.txtBadEmails.Name = "txtBadEmails";
            this.txtBadEmails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtBadEmails.Size = new System.Drawing.Size(216, 142);
            this.txtBadEmails.TabIndex = 1;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.btnCopyBad);
            this.panel3.Controls.Add(this.btnPasteBad);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel3.Location = new System.Drawing.Point(5, 160);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(216, 37);
            this.panel3.TabIndex = 0;
            // 
            // btnCopyBad
            // 
            this.btnCopyBad.Location = new System.Drawing.Point(85, 11);
            this.btnCopyBad.Name = "btnCopyBad";
            this.btnCopyBad.Size = new System.Drawing.Size(75, 23);
            this.btnCopyBad.TabIndex = 1;
            this.btnCopyBad.Text = "Copy";
            this.btnCopyBad.UseVisualStyleBackColor = true;
            this.btnCopyBad.Click += new System.EventHandler(this.btnCopyBad_Click);
            // 
            // btnPasteBad
            // 
            this.btnPasteBad.Location = new System.Drawing.Point(4, 11);
            this.btnPasteBad.Name = "btnPasteBad";
            this.btnPasteBad.Size = new System.Drawing.Size(75, 23);
            this.btnPasteBad.TabIndex = 0;
            this.btnPasteBad.Text = "Paste";
            this.btnPasteBad.UseVisualStyleBackColor = true;
            this.btnPasteBad.Click += new System.EventHandler(this.btnPasteBad_Click);
            // 
            // pnlGoodEmails
            // 
            this.pnlGoodEmails.Controls.Add(this.grpGoodEmails);
            this.pnlGoodEmails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlGoodEmails.Location = new System.Drawing.Point(249, 5);
            this.pnlGoodEmails.Margin = new System.Windows.Forms.Padding(5);
            this.pnlGoodEmails.Name = "pnlGoodEmails";
            this.pnlGoodEmails.Padding = new System.Windows.Forms.Padding(5);
            this.pnlGoodEmails.Size = new System.Drawing.Size(234, 212);
            this.pnlGoodEmails.TabIndex = 1;
            // 
            // grpGoodEmails
            // 
            this.grpGoodEmails.Controls.Add(this.txtGoodEmails);
            this.grpGoodEmails.Controls.Add(this.panel2);
            this.grpGoodEmails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpGoodEmails.Location = new System.Drawing.Point(5, 5);
            this.grpGoodEmails.Name = "grpGoodEmails";
            this.grpGoodEmails.Padding = new System.Windows.Forms.Padding(5);
            this.grpGoodEmails.Size = new System.Drawing.Size(224, 202);
            this.grpGoodEmails.TabIndex = 1;
            this.grpGoodEmails.TabStop = false;
            this.grpGoodEmails.Text = "Good Emails";
            // 
            // txtGoodEmails
            // 
            this.txtGoodEmails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtGoodEmails.Location = new System.Drawing.Point(5, 18);
            this.txtGoodEmails.Multiline = true;
            this.txtGoodEmails.Name = "txtGoodEmails";
            this.txtGoodEmails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtGoodEmails.Size = new System.Drawing.Size(214, 142);
            this.txtGoodEmails.TabIndex = 1;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnCopyGood);
            this.panel2.Controls.Add(this.btnPasteGood);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(5, 160);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(214, 37);
            this.panel2.TabIndex = 0;
            // 
            // btnCopyGood
            // 
            this.btnCopyGood.Location = new System.Drawing.Point(85, 11);
            this.btnCopyGood.Name = "btnCopyGood";
            this.btnCopyGood.Size = new System.Drawing.Size(75, 23);
            this.btnCopyGood.TabIndex = 1;
            this.btnCopyGood.Text = "Copy";
            this.btnCopyGood.UseVisualStyleBackColor = true;
            this.btnCopyGood.Click += new System.EventHandler(this.btnCopyGood_Click);
            // 
            // btnPasteGood
            // 
            this.btnPasteGood.Location = new System.Drawing.Point(4, 11);
            this.btnPasteGood.Name = "btnPasteGood";
            this.btnPasteGood.Size = new System.Drawing.Size(75, 23);
            this.btnPasteGood.TabIndex = 0;
            this.btnPasteGood.Text = "Paste";
            this.btnPasteGood.UseVisualStyleBackColor = true;
            this.btnPasteGood.Click += new System.EventHandler(this.btnPasteGood_Click);
            // 
            // pnlEmailList
            // 
            this.pnlEmailList.Controls.Add(this.grpEmailList);
            this.pnlEmailList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlEmailList.Location = new System.Drawing.Point(5, 5);
            this.pnlEmailList.Margin = new System.Windows.Forms.Padding(5);
            this.pnlEmailList.Name = "pnlEmailList";
            this.pnlEmailList.Padding = new System.Windows.Forms.Padding(5);
            this.pnlEmailList.Size = new System.Drawing.Size(234, 212);
            this.pnlEmailList.TabIndex = 0;
            // 
            // grpEmailList
            // 
            this.grpEmailList.Controls.Add(this.txtEmailList);
            this.grpEmailList.Controls.Add(this.panel1);
            this.grpEmailList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpEmailList.Location = new System.Drawing.Point(5, 5);
            this.grpEmailList.Name = "grpEmailList";
            this.grpEmailList.Padding = new System.Windows.Forms.Padding(5);
            this.grpEmailList.Size = new System.Drawing.Size(224, 202);
            this.grpEmailList.TabIndex = 0;
            this.grpEmailList.TabStop = false;
            this.grpEmailList.Text = "Email List";
            // 
            // txtEmailList
            // 
            this.txtEmailList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtEmailList.Location = new System.Drawing.Point(5, 18);
            this.txtEmailList.Multiline = true;
            this.txtEmailList.Name = "txtEmailList";
            this.txtEmailList.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtEmailList.Size = new System.Drawing.Size(214, 142);
            this.txtEmailList.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnCopyEmail);
            this.panel1.Controls.Add(this.btnPasteEmail);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(5, 160);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(214, 37);
            this.panel1.TabIndex = 0;
            // 
            // btnCopyEmail
            // 
            this.btnCopyEmail.Location = new System.Drawing.Point(85, 11);
            this.btnCopyEmail.Name = "btnCopyEmail";
            this.btnCopyEmail.Size = new System.Drawing.Size(75, 23);
            this.btnCopyEmail.TabIndex = 1;
            this.btnCopyEmail.Text = "Copy";
            this.btnCopyEmail.UseVisualStyleBackColor = true;
            this.btnCopyEmail.Click += new System.EventHandler(this.btnCopyEmail_Click);
            // 
            // btnPasteEmail
            // 
            this.btnPasteEmail.Location = new System.Drawing.Point(4, 11);
            this.btnPasteEmail.Name = "btnPasteEmail";
            this.btnPasteEmail.Size = new System.Drawing.Size(75, 23);
            this.btnPasteEmail.TabIndex = 0;
            this.btnPasteEmail.Text = "Paste";
            this.btnPasteEmail.UseVisualStyleBackColor = true;
            this.btnPasteEmail.Click += new System.EventHandler(this.btnPasteEmail_Click);
            // 
            // tblLower
            // 
            this.tblLower.ColumnCount = 1;
            this.tblLower.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblLower.Controls.Add(this.pnlLog, 0, 0);
            this.tblLower.Controls.Add(this.pnlProgress, 0, 1);
            this.tblLower.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tblLower.Location = new System.Drawing.Point(0, 0);
            this.tblLower.Name = "tblLower";
            this.tblLower.RowCount = 2;
            this.tblLower.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblLower.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tblLower.Size = new System.Drawing.Size(734, 218);
            this.tblLower.TabIndex = 0;
            // 
            // pnlLog
            // 
            this.pnlLog.Controls.Add(this.grpLog);
            this.pnlLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlLog.Location = new System.Drawing.Point(5, 5);
            this.pnlLog.Margin = new System.Windows.Forms.Padding(5);
            this.pnlLog.Name = "pnlLog";
            this.pnlLog.Padding = new System.Windows.Forms.Padding(5);
            this.pnlLog.Size = new System.Drawing.Size(724, 108);
            this.pnlLog.TabIndex = 0;
            // 
            // grpLog
            // 
            this.grpLog.Controls.Add(this.txtLog);
            this.grpLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpLog.Location = new System.Drawing.Point(5, 5);
            this.grpLog.Name = "grpLog";
            this.grpLog.Padding = new System.Windows.Forms.Padding(5);
            this.grpLog.Size = new System.Drawing.Size(714, 98);
            this.grpLog.TabIndex = 0;
            this.grpLog.TabStop = false;
            this.grpLog.Text = "Log";
            // 
            // txtLog
            // 
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Location = new System.Drawing.Point(5, 18);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(704, 75);
            this.txtLog.TabIndex = 0;
            // 
            // pnlProgress
            // 
            this.pnlProgress.Controls.Add(this.grpProcess);
            this.pnlProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlProgress.Location = new System.Drawing.Point(5, 123);
            this.pnlProgress.Margin = new System.Windows.Forms.Padding(5);
            this.pnlProgress.Name = "pnlProgress";
            this.pnlProgress.Padding = new System.Windows.Forms.Padding(5);
            this.pnlProgress.Size = new System.Drawing.Size(724, 90);
            this.pnlProgress.TabIndex = 1;
            // 
            // grpProcess
            // 
            this.grpProcess.Controls.Add(this.btnCancel);
            this.grpProcess.Controls.Add(this.lblStatus);
            this.grpProcess.Controls.Add(this.bar);
            this.grpProcess.Controls.Add(this.btnProcess);
            this.grpProcess.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpProcess.Location = new System.Drawing.Point(5, 5);
            this.grpProcess.Name = "grpProcess";
            this.grpProcess.Padding = new System.Windows.Forms.Padding(5);
            this.grpProcess.Size = new System.Drawing.Size(714, 80);
            this.grpProcess.TabIndex = 0;
            this.grpProcess.TabStop = false;
            this.grpProcess.Text = "Process";
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new System.Drawing.Point(90, 49);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.lblStatus.Location = new System.Drawing.Point(8, 13);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(701, 14);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "Ready";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // bar
            // 
            this.bar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.bar.Location = new System.Drawing.Point(9, 30);
            this.bar.Name = "bar";
            this.bar.Size = new System.Drawing.Size(701, 10);
            this.bar.TabIndex = 1;
            // 
            // btnProcess
            // 
            this.btnProcess.Location = new System.Drawing.Point(9, 49);
            this.btnProcess.Name = "btnProcess";
            this.btnProcess.Size = new System.Drawing.Size(75, 23);
            this.btnProcess.TabIndex = 0;
            this.btnProcess.Text = "Process";
            this.btnProcess.UseVisualStyleBackColor = true;
            this.btnProcess.Click += new System.EventHandler(this.btnProcess_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(736, 24);
            this.menuStrip1.TabIndex = 3;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.importToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // importToolStripMenuItem
            // 
            this.importToolStripMenuItem.Name = "importToolStripMenuItem";
            this.importToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.importToolStripMenuItem.Text = "Import CSV";
            this.importToolStripMenuItem.Click += new System.EventHandler(this.importToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.registerToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // registerToolStripMenuItem
            // 
            this.registerToolStripMenuItem.Name = "registerToolStripMenuItem";
            this.registerToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.registerToolStripMenuItem.Text = "Register";
            this.registerToolStripMenuItem.Click += new System.EventHandler(this.registerToolStripMenuItem_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(736, 472);
            this.Controls.Add(this.splitter);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "frmMain";
            this.Text = ".net Email Validation Demo";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.splitter.Panel1.ResumeLayout(false);
            this.splitter.Panel2.ResumeLayout(false);
            this.splitter.ResumeLayout(false);
            this.tblUpper.ResumeLayout(false);
            this.pnlBadEmails.ResumeLayout(false);
            this.grpBadEmails.ResumeLayout(false);
            this.grpBadEmails.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.pnlGoodEmails.ResumeLayout(false);
            this.grpGoodEmails.ResumeLayout(false);
            this.grpGoodEmails.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.pnlEmailList.ResumeLayout(false);
            this.grpEmailList.ResumeLayout(false);
            this.grpEmailList.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.tblLower.ResumeLayout(false);
            this.pnlLog.ResumeLayout(false);
            this.grpLog.ResumeLayout(false);
            this.grpLog.PerformLayout();
            this.pnlProgress.ResumeLayout(false);
            this.grpProcess.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitter;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.TableLayoutPanel tblUpper;
        private System.Windows.Forms.Panel pnlBadEmails;
        private System.Windows.Forms.Panel pnlGoodEmails;
        private System.Windows.Forms.Panel pnlEmailList;
        private System.Windows.Forms.GroupBox grpEmailList;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.GroupBox grpBadEmails;
        private System.Windows.Forms.TextBox txtBadEmails;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Button btnCopyBad;
        private System.Windows.Forms.Button btnPasteBad;
        private System.Windows.Forms.GroupBox grpGoodEmails;
        private System.Windows.Forms.TextBox txtGoodEmails;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button btnCopyGood;
        private System.Windows.Forms.Button btnPasteGood;
        private System.Windows.Forms.TextBox txtEmailList;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnCopyEmail;
        private System.Windows.Forms.Button btnPasteEmail;
        private System.Windows.Forms.TableLayoutPanel tblLower;
        private System.Windows.Forms.Panel pnlLog;
        private System.Windows.Forms.GroupBox grpLog;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Panel pnlProgress;
        private System.Windows.Forms.GroupBox grpProcess;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar bar;
        private System.Windows.Forms.Button btnProcess;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem registerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem importToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
    }
}
