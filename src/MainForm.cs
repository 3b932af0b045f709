/*
 * Runs the main window, where each opened JSON config file gets its own tab holding a
 * ModelEditorControl, and the path drop-down also serves as a recent-files list. At startup the
 * designer controls are built, saved history is loaded, a starting path is chosen (the constructor
 * argument, then the first history entry, then a default under the user profile), plugins are
 * loaded, and the file is opened if it exists. A tab is identified by the full path stored in its
 * ToolTipText, which keeps the path box, the tabs and the history in step. History is written back
 * when the form closes.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace OpenClawJsonViewer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Constructor argument, which may be a directory or a file path.
        /// </summary>
        private string? _initialStateDir;
        /// <summary>
        /// Width in pixels of the close strip at the right edge of each tab header. Drawing and
        /// hit-testing both use it, so the glyph and the clickable area always line up.
        /// </summary>
        private const int CloseButtonWidth = 22;
        private const int TextPadding = 8;

        /// <summary>
        /// LoadHistory must run after InitializeComponent because it fills txtJsonPath and may set
        /// its Text to the first history entry. So the user-profile default below applies only when
        /// there is no argument and no usable history.
        /// </summary>
        public MainForm(string? stateDir = null)
        {
            _initialStateDir = stateDir;
            InitializeComponent();
            LoadHistory();
            
            if (!string.IsNullOrWhiteSpace(_initialStateDir))
            {
                // A directory argument gets "openclaw.json" appended: "C:\cfg" becomes
                // "C:\cfg\openclaw.json". Any other value is used as is.
                string initialJsonPath = Directory.Exists(_initialStateDir) 
                    ? Path.Combine(_initialStateDir, "openclaw.json") 
                    : _initialStateDir;
                txtJsonPath.Text = initialJsonPath;
            }
            else if (string.IsNullOrWhiteSpace(txtJsonPath.Text))
            {
                txtJsonPath.Text = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".openclaw",
                    "openclaw.json"
                );
            }
            
            this.FormClosing += (s, e) => SaveHistory();

            // 加载插件
            PluginLoader.LoadPlugins(this);

            // 监听标签切换，找到标签后自动更新配置文件路径
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            // A missing starting file is not an error; the window simply opens with no tabs.
            if (File.Exists(txtJsonPath.Text))
            {
                OpenFileInTab(txtJsonPath.Text);
            }
        }

        /// <summary>
        /// Copies the selected tab's path into the path box and makes sure it is in the history.
        /// Tabs without a path in ToolTipText are ignored.
        /// </summary>
        private void TabControl_SelectedIndexChanged(object? sender, System.EventArgs e)
        {
            var sel = tabControl.SelectedTab;
            if (sel == null) return;
            var path = sel.ToolTipText?.Trim();
            if (string.IsNullOrWhiteSpace(path)) return;

            // 更新配置文件输入框（避免触发 OpenFile 递归）
            if (!string.Equals(txtJsonPath.Text?.Trim(), path, System.StringComparison.OrdinalIgnoreCase))
            {
                txtJsonPath.Text = path;
            }
            // 确保在历史记录中
            if (!txtJsonPath.Items.Contains(path))
                txtJsonPath.Items.Insert(0, path);
        }

        /// <summary>
        /// Picking a history entry opens it, or only activates its tab if it is already open.
        /// Entries whose file no longer exists do nothing.
        /// </summary>
        private void txtJsonPath_SelectedIndexChanged(object? sender, System.EventArgs e)
        {
            string path = txtJsonPath.Text?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                OpenFileInTab(path);
            }
        }

        /// <summary>
        /// Paths that are blank or point to a missing file are ignored silently. An open tab is
        /// found by exact, case-sensitive match on its stored path, so "C:\a.json" and "c:\A.json"
        /// would get separate tabs.
        /// </summary>
        public void OpenFileInTab(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            foreach (TabPage tab in tabControl.TabPages)
            {
                if (tab.ToolTipText == path)
                {
                    tabControl.SelectedTab = tab;
                    return;
                }
            }

            TabPage newTab = new TabPage(Path.GetFileName(path))
            {
                ToolTipText = path
            };

            ModelEditorControl modelEditor = new ModelEditorControl(path);
            modelEditor.Dock = DockStyle.Fill;
            newTab.Controls.Add(modelEditor);

            // Handlers are detached before being attached so each stays registered once, however
            // many tabs are opened.
            tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabControl.DrawItem -= TabControl_DrawItem;
            tabControl.DrawItem += TabControl_DrawItem;
            tabControl.MouseDown -= TabControl_MouseDown;
            tabControl.MouseDown += TabControl_MouseDown;

            tabControl.TabPages.Add(newTab);
            // Selecting the new tab raises TabControl_SelectedIndexChanged, which syncs the path
            // box to this file.
            tabControl.SelectedTab = newTab;

            // 确保文件路径在下拉框历史记录中
            if (!txtJsonPath.Items.Contains(path))
                txtJsonPath.Items.Insert(0, path);
        }

        /// <summary>
        /// Paints each header: a blue or grey background, the file name, and a "✕" in the rightmost
        /// CloseButtonWidth pixels.
        /// </summary>
        private void TabControl_DrawItem(object? sender, DrawItemEventArgs e)
        {
            TabPage tab = tabControl.TabPages[e.Index];
            Rectangle bounds = tabControl.GetTabRect(e.Index);
            bool selected = (e.Index == tabControl.SelectedIndex);

            // 背景：选中=蓝色，非选中=浅灰
            using (SolidBrush bgBrush = new SolidBrush(selected ? Color.FromArgb(0, 120, 215) : Color.FromArgb(220, 220, 220)))
            {
                e.Graphics.FillRectangle(bgBrush, bounds);
                using (SolidBrush br = new SolidBrush(selected ? Color.White : Color.Black))
                {
                    // The text area leaves room for the padding and the close strip. For a
                    // 120-pixel tab, text starts at X+8, is 120-22-8 = 90 pixels wide, and is cut
                    // off with an ellipsis if longer.
                    var textRect = new RectangleF(
                        bounds.X + TextPadding,
                        bounds.Y,
                        bounds.Width - CloseButtonWidth - TextPadding,
                        bounds.Height);
                    using var sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                    e.Graphics.DrawString(tab.Text, e.Font, br, textRect, sf);
                }

                using (SolidBrush xBrush = new SolidBrush(selected ? Color.FromArgb(220, 240, 255) : Color.FromArgb(80, 80, 80)))
                {
                    Rectangle closeRect = new Rectangle(bounds.Right - CloseButtonWidth, bounds.Y, CloseButtonWidth, bounds.Height);
                    using StringFormat xFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    var xRectF = new RectangleF(closeRect.X, closeRect.Y, closeRect.Width, closeRect.Height);
                    using (var xFont = new Font(e.Font.FontFamily, e.Font.Size + 1, FontStyle.Bold))
                    {
                        e.Graphics.DrawString("✕", xFont, xBrush, xRectF, xFormat);
                    }
                }
            }
        }

        /// <summary>
        /// A press of any mouse button inside a tab's close strip closes that tab.
        /// </summary>
        private void TabControl_MouseDown(object? sender, MouseEventArgs e)
        {
            for (int i = 0; i < tabControl.TabPages.Count; i++)
            {
                Rectangle rect = tabControl.GetTabRect(i);
                Rectangle closeRect = new Rectangle(rect.Right - CloseButtonWidth, rect.Top, CloseButtonWidth, rect.Height);
                if (closeRect.Contains(e.Location))
                {
                    TabPage page = tabControl.TabPages[i];
                    tabControl.TabPages.RemoveAt(i);
                    // Disposing the page also disposes the editor it contains.
                    page.Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// The dialog starts on the current file only if that file exists. The chosen file is added
        /// to the history and opened, or activated if already open.
        /// </summary>
        private void BtnBrowse_Click(object? sender, System.EventArgs e)
        {
            if (File.Exists(txtJsonPath.Text))
                openFileDialog.FileName = txtJsonPath.Text;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtJsonPath.Text = openFileDialog.FileName;
                if (!txtJsonPath.Items.Contains(openFileDialog.FileName))
                    txtJsonPath.Items.Insert(0, openFileDialog.FileName);
                OpenFileInTab(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Copies the file named in the path box, not necessarily the selected tab's file. The copy
        /// always goes to the backups folder under the user profile's ".openclaw", whatever folder
        /// the source is in.
        /// </summary>
        private void BtnBackup_Click(object? sender, System.EventArgs e)
        {
            try
            {
                string sourcePath = txtJsonPath.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    MessageBox.Show("请先选择一个有效的配置文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string backupDir = Path.Combine(userProfile, ".openclaw", "backups");
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                // The timestamp has one-second resolution, so a second backup within the same
                // second overwrites the first.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                string backupFileName = "openclaw_" + timestamp + ".json.bak";
                string backupPath = Path.Combine(backupDir, backupFileName);

                File.Copy(sourcePath, backupPath, overwrite: true);
                MessageBox.Show("已经按当前时间备份好了\n备份位置：" + backupPath,
                    "备份成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("备份失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Per-user history file under local application data, stored as a JSON array of path
        /// strings.
        /// </summary>
        private static readonly string HistoryFile = 
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenClawJsonViewer", "history.json");

        /// <summary>
        /// Adds saved paths in their stored order, skipping blanks and duplicates, and puts the
        /// first one in the path box. A missing or malformed file is silently ignored and leaves
        /// the list empty.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryFile)) return;
                string json = File.ReadAllText(HistoryFile);
                var history = JsonSerializer.Deserialize<List<string>>(json);
                if (history != null)
                {
                    foreach (var path in history)
                    {
                        if (!string.IsNullOrWhiteSpace(path) && !txtJsonPath.Items.Contains(path))
                        {
                            txtJsonPath.Items.Add(path);
                        }
                    }
                    if (txtJsonPath.Items.Count > 0)
                    {
                        txtJsonPath.Text = txtJsonPath.Items[0].ToString();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the current text first and then the list items, trimmed and without case-sensitive
        /// duplicates, keeping only the first 20. For example, text "b" with items [a, b, c] is
        /// saved as [b, a, c], so "b" is shown at the next start. Errors are ignored.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                string current = txtJsonPath.Text?.Trim() ?? "";
                List<string> history = new List<string>();
                
                if (!string.IsNullOrWhiteSpace(current))
                    history.Add(current);

                foreach (var item in txtJsonPath.Items)
                {
                    string? p = item.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(p) && !history.Contains(p!))
                        history.Add(p!);
                }

                string dir = Path.GetDirectoryName(HistoryFile)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                
                string json = JsonSerializer.Serialize(history.Take(20).ToList(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(HistoryFile, json);
            }
            catch { }
        }
    }
}
