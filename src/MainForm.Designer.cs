using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace OpenClawJsonViewer
{
    partial class MainForm
    {
        private IContainer components = null;
        private TableLayoutPanel topPanel;
        private Label lblPath;
        private ComboBox txtJsonPath;
        private Button btnBrowse;
        private Button btnBackup;
        private TabControl tabControl;
        private OpenFileDialog openFileDialog;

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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            topPanel = new TableLayoutPanel();
            lblPath = new Label();
            txtJsonPath = new ComboBox();
            btnBrowse = new Button();
            btnBackup = new Button();
            tabControl = new TabControl();
            openFileDialog = new OpenFileDialog();
            topPanel.SuspendLayout();
            SuspendLayout();
            // topPanel
            topPanel.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            topPanel.ColumnCount = 5;
            topPanel.ColumnStyles.Add(new ColumnStyle());
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 3F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 59F));
            topPanel.Controls.Add(lblPath, 0, 0);
            topPanel.Controls.Add(txtJsonPath, 1, 0);
            topPanel.Controls.Add(btnBrowse, 2, 0);
            topPanel.Controls.Add(btnBackup, 4, 0);
            topPanel.Dock = DockStyle.Top;
            topPanel.Location = new System.Drawing.Point(0, 0);
            topPanel.Name = "topPanel";
            topPanel.Padding = new Padding(10, 12, 10, 0);
            topPanel.RowCount = 1;
            topPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            topPanel.Size = new System.Drawing.Size(1027, 46);
            topPanel.TabIndex = 1;
            // lblPath
            lblPath.AutoSize = true;
            lblPath.Dock = DockStyle.Fill;
            lblPath.ForeColor = System.Drawing.Color.Black;
            lblPath.Location = new System.Drawing.Point(10, 12);
            lblPath.Margin = new Padding(0, 0, 4, 11);
            lblPath.Name = "lblPath";
            lblPath.Size = new System.Drawing.Size(56, 23);
            lblPath.TabIndex = 0;
            lblPath.Text = "配置文件";
            lblPath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // txtJsonPath
            txtJsonPath.BackColor = System.Drawing.Color.White;
            txtJsonPath.Dock = DockStyle.Fill;
            txtJsonPath.ForeColor = System.Drawing.Color.Black;
            txtJsonPath.Location = new System.Drawing.Point(70, 12);
            txtJsonPath.Margin = new Padding(0, 0, 6, 0);
            txtJsonPath.Name = "txtJsonPath";
            txtJsonPath.Size = new System.Drawing.Size(755, 25);
            txtJsonPath.TabIndex = 1;
            txtJsonPath.SelectedIndexChanged += txtJsonPath_SelectedIndexChanged;
            // btnBrowse
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            btnBrowse.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            btnBrowse.FlatAppearance.BorderSize = 0;
            btnBrowse.FlatStyle = FlatStyle.Flat;
            btnBrowse.ForeColor = System.Drawing.Color.White;
            btnBrowse.Location = new System.Drawing.Point(831, 12);
            btnBrowse.Margin = new Padding(0, 0, 0, 11);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new System.Drawing.Size(124, 23);
            btnBrowse.TabIndex = 2;
            btnBrowse.Text = "浏览...";
            btnBrowse.UseVisualStyleBackColor = false;
            btnBrowse.Click += BtnBrowse_Click;
            // btnBackup
            btnBackup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            btnBackup.BackColor = Color.FromArgb(0, 153, 76);
            btnBackup.FlatAppearance.BorderSize = 0;
            btnBackup.FlatStyle = FlatStyle.Flat;
            btnBackup.ForeColor = Color.White;
            btnBackup.Location = new Point(958, 12);
            btnBackup.Margin = new Padding(0, 0, 0, 11);
            btnBackup.Name = "btnBackup";
            btnBackup.Size = new Size(59, 23);
            btnBackup.TabIndex = 3;
            btnBackup.Text = "备份";
            btnBackup.UseVisualStyleBackColor = false;
            btnBackup.Click += BtnBackup_Click;
            // tabControl
            tabControl.Dock = DockStyle.Fill;
            tabControl.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            tabControl.Location = new System.Drawing.Point(0, 46);
            tabControl.Name = "tabControl";
            tabControl.Padding = new System.Drawing.Point(12, 5);
            tabControl.SelectedIndex = 0;
            tabControl.Size = new System.Drawing.Size(1027, 515);
            tabControl.TabIndex = 0;
            // openFileDialog
            openFileDialog.Filter = "JSON 文件|*.json|所有文件|*.*";
            // MainForm
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(1027, 561);
            Controls.Add(tabControl);
            Controls.Add(topPanel);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            ForeColor = System.Drawing.Color.Black;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MinimumSize = new System.Drawing.Size(1043, 200);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "模型管理IDE";
            topPanel.ResumeLayout(false);
            topPanel.PerformLayout();
            ResumeLayout(false);
        }
    }
}
