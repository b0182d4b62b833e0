namespace JalnoTro
{
    partial class FileSelectForm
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileSelectForm));
            this.label2 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnSubscriptions = new System.Windows.Forms.Button();
            this.btnHome = new System.Windows.Forms.Button();
            this.btnCabinets = new System.Windows.Forms.Button();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderVersion = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderSize = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderModified = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderCheckoutBy = new System.Windows.Forms.ColumnHeader();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.tboxPath = new System.Windows.Forms.TextBox();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.btnOpen = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnMoveUp = new System.Windows.Forms.Button();
            this.cbLock = new System.Windows.Forms.CheckBox();
            this.ttFolder = new System.Windows.Forms.ToolTip(this.components);
            this.txtBoxCurrentFolder = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnNewFolder = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            this.ttFolder.SetToolTip(this.label2, resources.GetString("label2.ToolTip"));
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Controls.Add(this.btnSubscriptions);
            this.panel1.Controls.Add(this.btnHome);
            this.panel1.Controls.Add(this.btnCabinets);
            this.panel1.Name = "panel1";
            this.ttFolder.SetToolTip(this.panel1, resources.GetString("panel1.ToolTip"));
            // 
            // btnSubscriptions
            // 
            resources.ApplyResources(this.btnSubscriptions, "btnSubscriptions");
            this.btnSubscriptions.Name = "btnSubscriptions";
            this.ttFolder.SetToolTip(this.btnSubscriptions, resources.GetString("btnSubscriptions.ToolTip"));
            this.btnSubscriptions.UseVisualStyleBackColor = true;
            this.btnSubscriptions.Click += new System.EventHandler(this.btnSubscriptions_Click);
            // 
            // btnHome
            // 
            resources.ApplyResources(this.btnHome, "btnHome");
            this.btnHome.Name = "btnHome";
            this.ttFolder.SetToolTip(this.btnHome, resources.GetString("btnHome.ToolTip"));
            this.btnHome.UseVisualStyleBackColor = true;
            this.btnHome.Click += new System.EventHandler(this.btnHome_Click);
            // 
            // btnCabinets
            // 
            resources.ApplyResources(this.btnCabinets, "btnCabinets");
            this.btnCabinets.Name = "btnCabinets";
            this.ttFolder.SetToolTip(this.btnCabinets, resources.GetString("btnCabinets.ToolTip"));
            this.btnCabinets.UseVisualStyleBackColor = true;
            this.btnCabinets.Click += new System.EventHandler(this.btnCabinets_Click);
            // 
            // listView1
            // 
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderName,
            this.columnHeaderVersion,
            this.columnHeaderSize,
            this.columnHeaderModified,
            this.columnHeaderCheckoutBy});
            this.listView1.FullRowSelect = true;
            this.listView1.HideSelection = false;
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.ShowItemToolTips = true;
            this.listView1.SmallImageList = this.imageList1;
            this.listView1.StateImageList = this.imageList1;
            this.ttFolder.SetToolTip(this.listView1, resources.GetString("listView1.ToolTip"));
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.VirtualMode = true;
            this.listView1.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.listView1_AfterLabelEdit);
            this.listView1.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.listView1_ItemSelectionChanged);
            this.listView1.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.listView1_RetrieveVirtualItem);
            this.listView1.SearchForVirtualItem += new System.Windows.Forms.SearchForVirtualItemEventHandler(this.listView1_SearchForVirtualItem);
			this.listView1.SizeChanged += new System.EventHandler(listView1_SizeChanged);
			this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
            this.listView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listView1_KeyDown);
            // 
            // columnHeaderName
            // 
            resources.ApplyResources(this.columnHeaderName, "columnHeaderName");
            // 
            // columnHeaderVersion
            // 
            resources.ApplyResources(this.columnHeaderVersion, "columnHeaderVersion");
            // 
            // columnHeaderSize
            // 
            resources.ApplyResources(this.columnHeaderSize, "columnHeaderSize");
            // 
            // columnHeaderModified
            // 
            resources.ApplyResources(this.columnHeaderModified, "columnHeaderModified");
            // 
            // columnHeaderCheckoutBy
            // 
            resources.ApplyResources(this.columnHeaderCheckoutBy, "columnHeaderCheckoutBy");
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "cabinet");
            this.imageList1.Images.SetKeyName(1, "folder");
            this.imageList1.Images.SetKeyName(2, "lock");
            this.imageList1.Images.SetKeyName(3, "forbidden");
            this.imageList1.Images.SetKeyName(4, "lock2");
            // 
            // tboxPath
            // 
            resources.ApplyResources(this.tboxPath, "tboxPath");
            this.tboxPath.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.tboxPath.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.tboxPath.Name = "tboxPath";
            this.ttFolder.SetToolTip(this.tboxPath, resources.GetString("tboxPath.ToolTip"));
            this.tboxPath.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tboxPath_KeyDown);
            // 
            // comboBox1
            // 
            resources.ApplyResources(this.comboBox1, "comboBox1");
            this.comboBox1.DisplayMember = "SelectFilesOfType";
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            resources.GetString("comboBox1.Items"),
            resources.GetString("comboBox1.Items1")});
            this.comboBox1.Name = "comboBox1";
            this.ttFolder.SetToolTip(this.comboBox1, resources.GetString("comboBox1.ToolTip"));
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // btnOpen
            // 
            resources.ApplyResources(this.btnOpen, "btnOpen");
            this.btnOpen.Name = "btnOpen";
            this.ttFolder.SetToolTip(this.btnOpen, resources.GetString("btnOpen.ToolTip"));
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.ttFolder.SetToolTip(this.btnCancel, resources.GetString("btnCancel.ToolTip"));
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnMoveUp
            // 
            resources.ApplyResources(this.btnMoveUp, "btnMoveUp");
            this.btnMoveUp.Image = global::JalnoTro.Properties.Resources.MoveUp;
            this.btnMoveUp.Name = "btnMoveUp";
            this.ttFolder.SetToolTip(this.btnMoveUp, resources.GetString("btnMoveUp.ToolTip"));
            this.btnMoveUp.UseVisualStyleBackColor = true;
            this.btnMoveUp.Click += new System.EventHandler(this.btnMoveUp_Click);
            // 
            // cbLock
            // 
            resources.ApplyResources(this.cbLock, "cbLock");
            this.cbLock.Checked = true;
            this.cbLock.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbLock.Name = "cbLock";
            this.ttFolder.SetToolTip(this.cbLock, resources.GetString("cbLock.ToolTip"));
            this.cbLock.UseVisualStyleBackColor = true;
            this.ttFolder.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
            this.ttFolder.ToolTipTitle = "Restircted persmission on folder";

            // 
            // txtBoxCurrentFolder
            // 
            resources.ApplyResources(this.txtBoxCurrentFolder, "txtBoxCurrentFolder");
            this.txtBoxCurrentFolder.BackColor = System.Drawing.SystemColors.Window;
            this.txtBoxCurrentFolder.Name = "txtBoxCurrentFolder";
            this.txtBoxCurrentFolder.ReadOnly = true;
            this.ttFolder.SetToolTip(this.txtBoxCurrentFolder, resources.GetString("txtBoxCurrentFolder.ToolTip"));
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            this.ttFolder.SetToolTip(this.label1, resources.GetString("label1.ToolTip"));
            // 
            // btnNewFolder
            // 
            resources.ApplyResources(this.btnNewFolder, "btnNewFolder");
            this.btnNewFolder.Image = global::JalnoTro.Properties.Resources.NewFolder16;
            this.btnNewFolder.Name = "btnNewFolder";
            this.ttFolder.SetToolTip(this.btnNewFolder, resources.GetString("btnNewFolder.ToolTip"));
            this.btnNewFolder.UseVisualStyleBackColor = true;
            this.btnNewFolder.Click += new System.EventHandler(this.btnNewFolder_Click);
            // 
            // FileSelectForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnNewFolder);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtBoxCurrentFolder);
            this.Controls.Add(this.cbLock);
            this.Controls.Add(this.btnMoveUp);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.tboxPath);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label2);
            this.Name = "FileSelectForm";
            this.ttFolder.SetToolTip(this, resources.GetString("$this.ToolTip"));
            this.Shown += new System.EventHandler(this.OpenForm_Shown);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnCabinets;
        private System.Windows.Forms.Button btnHome;
        private System.Windows.Forms.Button btnSubscriptions;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader columnHeaderName;
        private System.Windows.Forms.ColumnHeader columnHeaderVersion;
        private System.Windows.Forms.ColumnHeader columnHeaderSize;
        private System.Windows.Forms.ColumnHeader columnHeaderModified;
        private System.Windows.Forms.TextBox tboxPath;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button btnOpen;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Button btnMoveUp;
        private System.Windows.Forms.CheckBox cbLock;
        private System.Windows.Forms.ToolTip ttFolder;
        private System.Windows.Forms.TextBox txtBoxCurrentFolder;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnNewFolder;
        private System.Windows.Forms.ColumnHeader columnHeaderCheckoutBy;



    }
}
