namespace UPyTool
{
    partial class frmDevDetails
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDevDetails));
            this.dgv_devices = new System.Windows.Forms.DataGridView();
            this.Ver = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Err = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SearchMessage = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SN = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DeviceModel = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.IP = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MAC = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DevName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.BootVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.UserVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.HardVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dgv_devices)).BeginInit();
            this.SuspendLayout();
            // 
            // dgv_devices
            // 
            this.dgv_devices.AllowUserToAddRows = false;
            this.dgv_devices.AllowUserToDeleteRows = false;
            this.dgv_devices.AllowUserToResizeRows = false;
            this.dgv_devices.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.dgv_devices.BackgroundColor = System.Drawing.Color.White;
            this.dgv_devices.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgv_devices.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dgv_devices.ColumnHeadersHeight = 25;
            this.dgv_devices.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Ver,
            this.Err,
            this.SearchMessage,
            this.SN,
            this.DeviceModel,
            this.IP,
            this.MAC,
            this.DevName,
            this.BootVersion,
            this.UserVersion,
            this.HardVersion});
            this.dgv_devices.Cursor = System.Windows.Forms.Cursors.Default;
            this.dgv_devices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgv_devices.Location = new System.Drawing.Point(0, 35);
            this.dgv_devices.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dgv_devices.Name = "dgv_devices";
            this.dgv_devices.ReadOnly = true;
            this.dgv_devices.RowHeadersVisible = false;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.dgv_devices.RowsDefaultCellStyle = dataGridViewCellStyle2;
            this.dgv_devices.RowTemplate.Height = 25;
            this.dgv_devices.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgv_devices.ShowEditingIcon = false;
            this.dgv_devices.Size = new System.Drawing.Size(751, 419);
            this.dgv_devices.TabIndex = 1;
            this.dgv_devices.VirtualMode = true;
            // 
            // Ver
            // 
            this.Ver.DataPropertyName = "Ver";
            this.Ver.HeaderText = "协议版本号";
            this.Ver.Name = "Ver";
            this.Ver.ReadOnly = true;
            // 
            // Err
            // 
            this.Err.DataPropertyName = "Err";
            this.Err.HeaderText = "Err";
            this.Err.Name = "Err";
            this.Err.ReadOnly = true;
            this.Err.Visible = false;
            // 
            // SearchMessage
            // 
            this.SearchMessage.DataPropertyName = "SearchMessage";
            this.SearchMessage.HeaderText = "搜索命令";
            this.SearchMessage.Name = "SearchMessage";
            this.SearchMessage.ReadOnly = true;
            // 
            // SN
            // 
            this.SN.DataPropertyName = "SN";
            this.SN.HeaderText = "设备SN";
            this.SN.Name = "SN";
            this.SN.ReadOnly = true;
            this.SN.Width = 130;
            // 
            // DeviceModel
            // 
            this.DeviceModel.DataPropertyName = "DeviceModel";
            this.DeviceModel.HeaderText = "设备型号";
            this.DeviceModel.Name = "DeviceModel";
            this.DeviceModel.ReadOnly = true;
            // 
            // IP
            // 
            this.IP.DataPropertyName = "IP";
            this.IP.HeaderText = "设备IP";
            this.IP.Name = "IP";
            this.IP.ReadOnly = true;
            // 
            // MAC
            // 
            this.MAC.DataPropertyName = "MAC";
            this.MAC.HeaderText = "设备MAC";
            this.MAC.Name = "MAC";
            this.MAC.ReadOnly = true;
            this.MAC.Width = 120;
            // 
            // DevName
            // 
            this.DevName.DataPropertyName = "DevName";
            this.DevName.HeaderText = "设备名称";
            this.DevName.Name = "DevName";
            this.DevName.ReadOnly = true;
            // 
            // BootVersion
            // 
            this.BootVersion.DataPropertyName = "BootVersion";
            this.BootVersion.HeaderText = "BootLoader版本号";
            this.BootVersion.Name = "BootVersion";
            this.BootVersion.ReadOnly = true;
            this.BootVersion.Width = 120;
            // 
            // UserVersion
            // 
            this.UserVersion.DataPropertyName = "UserVersion";
            this.UserVersion.HeaderText = "用户版本号";
            this.UserVersion.Name = "UserVersion";
            this.UserVersion.ReadOnly = true;
            // 
            // HardVersion
            // 
            this.HardVersion.DataPropertyName = "HardVersion";
            this.HardVersion.HeaderText = "硬件版本号";
            this.HardVersion.Name = "HardVersion";
            this.HardVersion.ReadOnly = true;
            // 
            // frmDevDetails
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(751, 454);
            this.Controls.Add(this.dgv_devices);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDevDetails";
            this.Text = "设备列表";
            this.Load += new System.EventHandler(this.frmDevDetails_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgv_devices)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.DataGridView dgv_devices;
        private System.Windows.Forms.DataGridViewTextBoxColumn Ver;
        private System.Windows.Forms.DataGridViewTextBoxColumn Err;
        private System.Windows.Forms.DataGridViewTextBoxColumn SearchMessage;
        private System.Windows.Forms.DataGridViewTextBoxColumn SN;
        private System.Windows.Forms.DataGridViewTextBoxColumn DeviceModel;
        private System.Windows.Forms.DataGridViewTextBoxColumn IP;
        private System.Windows.Forms.DataGridViewTextBoxColumn MAC;
        private System.Windows.Forms.DataGridViewTextBoxColumn DevName;
        private System.Windows.Forms.DataGridViewTextBoxColumn BootVersion;
        private System.Windows.Forms.DataGridViewTextBoxColumn UserVersion;
        private System.Windows.Forms.DataGridViewTextBoxColumn HardVersion;
    }
}
