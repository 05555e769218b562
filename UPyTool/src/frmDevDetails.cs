/*
 * Shows frmMain.SearchedDevices in a read-only grid, converting the list to a DataTable when the
 * form loads.
 */
using Common.Util;
using CustomControl.Controls;
using System;
using System.Data;

namespace UPyTool
{
    public partial class frmDevDetails : UIForm
    {
        public frmDevDetails()
        {
            InitializeComponent();
        }

        private void frmDevDetails_Load(object sender, EventArgs e)
        {
            // Designer columns bind by DataPropertyName, so table column names must match names
            // such as SN or MAC to fill them.
            DataTable dataTable = publicFun.ToDataTable(frmMain.SearchedDevices);
            dgv_devices.DataSource = dataTable;
        }

    }
}
