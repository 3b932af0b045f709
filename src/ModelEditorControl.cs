/*
 * Provides a WinForms editor for a JSON file of model providers and models. LoadJson reads the
 * file, schema-checks it and deserializes it into currentConfig. It then trims and de-duplicates
 * model ids, snapshots each model and rebuilds the provider/model tree. Selecting a node fills the
 * detail panel for either a model or a provider, and SaveJson copies the panel back into
 * currentConfig. Before serializing over the file, SaveJson backs up the file and pushes the
 * previous raw text for undo. Delete, add-provider, built-in-provider and reset actions write at
 * once through AutoSaveJson, while adding or duplicating a model changes memory only until the
 * next save. currentConfig being null marks a file that failed validation and blocks writes.
 * currentModel being null means a provider node, or nothing, is selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenClawJsonViewer
{
    /// <summary>
    /// Holds one in-memory OpenClawConfig as the edit target. Tree nodes and their ModelInfo tags
    /// are rebuilt from it after every structural change, so a TreeNode or ModelInfo reference
    /// stops matching the tree once BuildTree has run.
    /// </summary>
    public class ModelEditorControl : UserControl
    {
        /// <summary>
        /// Path that every load, save, undo, redo and disk comparison reads or writes; set once in
        /// the constructor.
        /// </summary>
        private string currentFilePath;
        /// <summary>
        /// Text last read from or written to the file; it is pushed onto the undo stack before each
        /// write, so one undo step returns to the previous on-disk content.
        /// </summary>
        private string rawJsonText;
        /// <summary>
        /// Set to null when the schema check fails; RefuseUnvalidatedFile and AutoSaveJson treat
        /// null as "do not write".
        /// </summary>
        private OpenClawConfig currentConfig;
        /// <summary>
        /// Taken from the Tag of the selected model node and cleared for provider nodes and other
        /// nodes; SaveJson decides between model fields and provider fields by whether this is
        /// null.
        /// </summary>
        private ModelInfo currentModel;
        private UndoRedoManager undoRedo = new UndoRedoManager();
        /// <summary>
        /// Maps "provider/modelId" to "id|contextWindow|apiKey|api", with apiKey and api falling
        /// back to the provider's values; taken at load time and compared later to decide whether a
        /// model has changed. maxTokens is not part of the string, so a change to maxTokens alone
        /// does not count.
        /// </summary>
        private Dictionary<string, string> _originalModelSnapshots = new Dictionary<string, string>();
        /// <summary>
        /// Full names whose written state differed from the load-time snapshot; filled by
        /// MarkSavedChanges after each write and cleared only by LoadJson, so a saved model keeps
        /// reporting "changed" until the file is reloaded.
        /// </summary>
        private readonly HashSet<string> _savedChangedModels = new HashSet<string>();
        /// <summary>
        /// Static, so all instances share it; only the token-purchase button uses it.
        /// </summary>
        private static readonly HttpClient _purchaseHttpClient = new HttpClient();
        /// <summary>
        /// The current copy toast and its close timer; ShowCopyToast disposes any earlier pair
        /// before creating a new one, so at most one toast is tracked.
        /// </summary>
        private System.Windows.Forms.Timer _toastTimer;
        private Form _toastForm;
        private System.ComponentModel.IContainer components;
        private MenuStrip menuStrip;
        private ToolStripMenuItem menuFile;
        private ToolStripMenuItem menuSave;
        private ToolStripMenuItem menuReload;
        private ToolStripMenuItem menuCompare;
        private ToolStripMenuItem menuEdit;
        private ToolStripMenuItem menuUndo;
        private ToolStripMenuItem menuRedo;
        private SplitContainer mainSplit;
        private Panel leftPanel;
        private GroupBox grpList;
        private TreeView treeModels;
        private ContextMenuStrip ctxTree;
        private ToolStripMenuItem ctxDuplicate;
        private ToolStripMenuItem ctxDelete;
        private ToolStripMenuItem ctxAddModel;
        private ToolStripMenuItem ctxDeleteProvider;
        private Panel bottomButtonsPanel;
        private Button btnResetDefault;
        private Button btnPurchaseModel;
        private Button btnPurchase;
        private Button btnAddProvider;
        private Button btnDemo;
        private Panel rightPanel;
        private GroupBox grpHelp;
        private Label lblHelp;
        private GroupBox grpDetail;
        private Label lblModelIdLbl;
        /// <summary>
        /// Its items are the registry ids for the selected provider plus a manual-entry sentinel
        /// item that the selection handler ignores.
        /// </summary>
        private ComboBox cboModelId;
        private Label lblContextLbl;
        private TextBox txtContext;
        private Label lblMaxTokensLbl;
        private TextBox txtMaxTokens;
        private Label lblValidationHint;
        private Label lblBaseUrlLbl;
        private TextBox txtBaseUrl;
        private Label lblApiKeyLbl;
        /// <summary>
        /// An editable combo: items are the known keys for the provider, and the typed Text is what
        /// SaveJson stores.
        /// </summary>
        private ComboBox cboApiKey;
        private Label lblApiTypeLbl;
        private ComboBox cboApiType;
        private Button btnTest;
        private Button btnSave;
        private Label lblStatus;

        /// <summary>
        /// InitializeComponent must run first because the controls are null until it creates them.
        /// LoadJson runs last so the tree and status label exist when it fills them.
        /// </summary>
        public ModelEditorControl(string filePath)
        {
            currentFilePath = filePath;
            InitializeComponent();
            this.KeyDown += (s, e) =>
            {
                // These shortcuts fire through ProcessCmdKey, which forwards command keys to this
                // handler even when a child control such as the tree has focus.
                if (e.Control && e.KeyCode == Keys.S) { SaveJson(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.Handled = true; }
            };
            // Choosing a model id refills the limits from the registry, and leaving the
            // output-limit box re-validates it.
            cboModelId.SelectedIndexChanged += cboModelId_SelectedIndexChanged;
            txtMaxTokens.Leave += txtMaxTokens_Leave;
            LoadJson();
        }

        /// <summary>
        /// Every command key is turned into a KeyDown on this control. If one of the three
        /// shortcuts marks it handled, returning true keeps the key from the focused child;
        /// otherwise normal processing continues.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var e = new KeyEventArgs(keyData);
            OnKeyDown(e);
            return e.Handled || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Choosing a known id overwrites both limit boxes with registry values in N0 format, for
        /// example 128000 shown with group separators as 128,000, and clears any hint. Nothing
        /// happens when no model is selected, the id is empty, the manual-entry item is picked or
        /// the registry has no metadata.
        /// </summary>
        private void cboModelId_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (currentModel == null) return;
            // SelectedItem is null when the user typed instead of picking, so the typed text is
            // used.
            string modelId = cboModelId.SelectedItem?.ToString() ?? cboModelId.Text;
            if (string.IsNullOrEmpty(modelId) || modelId == "手动输入") return;
            ModelMeta meta = ModelRegistry.GetModelMeta(currentModel.providerId, modelId);
            if (meta != null)
            {
                txtContext.Text = meta.ContextWindow.ToString("N0");
                txtMaxTokens.Text = meta.MaxTokens.ToString("N0");
                lblValidationHint.Text = "";
                txtMaxTokens.BackColor = Color.White;
            }
        }

        private void txtMaxTokens_Leave(object sender, EventArgs e)
        {
            ValidateMaxTokens();
        }

        /// <summary>
        /// The hint is cleared first so that a value which is now valid loses an earlier warning.
        /// Commas are stripped because the boxes show N0-formatted numbers. Errors win over
        /// warnings: red text and a pink box for errors, amber only when there are warnings and no
        /// errors.
        /// </summary>
        private void ValidateMaxTokens()
        {
            lblValidationHint.Text = "";
            txtMaxTokens.BackColor = Color.White;
            if (currentModel == null) return;
            // The result is ignored on purpose: an unparsable context value becomes 0 and is still
            // passed to validation.
            int.TryParse(txtContext.Text.Replace(",", ""), out int contextWindow);
            // If the output limit itself is not a number, no hint is shown at all.
            if (!int.TryParse(txtMaxTokens.Text.Replace(",", ""), out int maxTokens)) return;
            ModelRegistry.Validate(contextWindow, maxTokens, out List<string> errors, out List<string> warnings);
            if (errors.Count > 0)
            {
                lblValidationHint.ForeColor = Color.FromArgb(200, 0, 0);
                lblValidationHint.Text = "❌ " + string.Join("; ", errors);
                txtMaxTokens.BackColor = Color.FromArgb(255, 230, 230);
            }
            else if (warnings.Count > 0)
            {
                lblValidationHint.ForeColor = Color.FromArgb(180, 100, 0);
                lblValidationHint.Text = "⚠️ " + string.Join("; ", warnings);
                txtMaxTokens.BackColor = Color.FromArgb(255, 250, 230);
            }
        }

        private void menuSave_Click(object sender, EventArgs e) { SaveJson(); }
        private void menuReload_Click(object sender, EventArgs e) { LoadJson(); }
        /// <summary>
        /// Serializes the in-memory config with the same indentation that saves use, so unsaved
        /// edits appear as differences against the current file text.
        /// </summary>
        private void menuCompare_Click(object sender, EventArgs e)
        {
            string memoryJson = JsonSerializer.Serialize(currentConfig, new JsonSerializerOptions { WriteIndented = true });
            using (var dlg = new JsonDiffForm(memoryJson, File.ReadAllText(currentFilePath))) dlg.ShowDialog();
        }
        private void menuUndo_Click(object sender, EventArgs e) { Undo(); }
        private void menuRedo_Click(object sender, EventArgs e) { Redo(); }
        /// <summary>
        /// Runs after SaveJson has already written its own status and replaces it; nothing changes
        /// when the save was refused or cancelled.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e) { if (SaveJson()) lblStatus.Text = "配置已保存！"; }
        private void btnTest_Click(object sender, EventArgs e) { TestModelConnection(); }
        private void ctxDuplicate_Click(object sender, EventArgs e) { DuplicateSelectedModel(); }
        private void ctxDelete_Click(object sender, EventArgs e) { DeleteSelectedModel(); }
        private void ctxDeleteProvider_Click(object sender, EventArgs e) { DeleteSelectedProvider(); }
        private void btnAddProvider_Click(object sender, EventArgs e) { AddProvider(); }
        private void btnDemo_Click(object sender, EventArgs e) { CreateDemoProvider(); }
        private void btnResetDefault_Click(object sender, EventArgs e) { ResetToDefault(); }
        private void ctxAddModel_Click(object sender, EventArgs e) { AddModelForSelectedProvider(); }
        /// <summary>
        /// The await sits inside the using block, so the dialog object stays alive until the
        /// purchase flow finishes.
        /// </summary>
        private async void btnPurchase_Click(object sender, EventArgs e)
        {
            using (var dlg = new PurchaseDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                await PurchaseAndSaveAsync(dlg.Email, dlg.PackageType, dlg.Amount);
            }
        }

        /// <summary>
        /// Builds the key list: the provider key first unless a model already uses it, then each
        /// distinct non-empty model key in list order, compared ordinally. Example: provider "K1"
        /// with model keys "K2", null and "K2" gives items K1, K2; provider "K2" with the same
        /// models gives only K2.
        /// </summary>
        private void PopulateApiKeyCombo(string providerId, string providerApiKey)
        {
            cboApiKey.Items.Clear();
            // The items are cleared before this lookup, so an unknown provider leaves an empty
            // list.
            ProviderConfig provider = currentConfig?.models?.providers?.GetValueOrDefault(providerId);
            if (provider == null) return;

            // For the shared-key provider only the provider key is offered, because its
            // model-level keys are removed on every save.
            if (string.Equals(providerId, "welravia", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(providerApiKey))
                    cboApiKey.Items.Add(providerApiKey);
                return;
            }

            var modelKeys = (provider.models ?? new List<ModelDefinition>())
                .Select(md => md.apiKey ?? "")
                .Where(k => !string.IsNullOrEmpty(k))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (!string.IsNullOrEmpty(providerApiKey) && !modelKeys.Contains(providerApiKey, StringComparer.Ordinal))
                cboApiKey.Items.Add(providerApiKey);
            foreach (var key in modelKeys)
                cboApiKey.Items.Add(key);
        }

        /// <summary>
        /// The single provider id, matched case-insensitively, whose models inherit the provider
        /// key. The tree view, SaveJson and NormalizeSharedApiKeyProviders all use it.
        /// </summary>
        private static bool IsSharedApiKeyProvider(string providerId)
        {
            return string.Equals(providerId, "welravia", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets apiKey to null on every model of a shared-key provider, so the serialized file
        /// keeps only the provider key. SaveJson and AutoSaveJson call this right before
        /// serializing.
        /// </summary>
        private void NormalizeSharedApiKeyProviders()
        {
            Dictionary<string, ProviderConfig> providers = currentConfig?.models?.providers;
            if (providers == null) return;

            foreach (KeyValuePair<string, ProviderConfig> kv in providers)
            {
                if (!IsSharedApiKeyProvider(kv.Key)) continue;
                ProviderConfig provider = kv.Value;
                if (provider?.models != null)
                {
                    foreach (ModelDefinition model in provider.models)
                    {
                        model.apiKey = null;
                    }
                }
            }
        }

        /// <summary>
        /// Handles three node kinds: a model node whose Tag is a ModelInfo, a top-level provider
        /// node with no Tag, and anything else, which hides the panel. SaveJson,
        /// SelectAndHighlightModel and ResetToDefault call it directly to refresh the panel after
        /// rebuilding the tree.
        /// </summary>
        private void treeModels_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var tag = e.Node?.Tag;
            if (tag is ModelInfo mi) 
            { 
                    currentModel = mi; 
                    // FirstOrDefault on the dictionary returns a default pair when the key is
                    // missing, so Value is null and the later lookups fall through to null.
                    var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == mi.providerId).Value; 
                    var model = provider?.models?.FirstOrDefault(x => x.id == mi.modelId); 

                    // The context value comes from the ModelInfo built by BuildTree, and the
                    // output limit from the live definition. A non-positive value falls back to
                    // registry metadata, else 8192 for context or 4096 for output.
                    int contextWindow = mi.contextWindow;
                    if (contextWindow <= 0)
                    {
                        var meta = ModelRegistry.GetModelMeta(mi.providerId, mi.modelId);
                        contextWindow = meta != null ? meta.ContextWindow : 8192;
                    }
                    int maxTokens = model?.maxTokens ?? 0;
                    if (maxTokens <= 0)
                    {
                        var meta = ModelRegistry.GetModelMeta(mi.providerId, mi.modelId);
                        maxTokens = meta != null ? meta.MaxTokens : 4096;
                    }

                    txtBaseUrl.Text = provider?.baseUrl ?? ""; 
                    bool isOllama = string.Equals(mi.providerId, "ollama", StringComparison.OrdinalIgnoreCase);
                    bool isSharedApiKeyProvider = IsSharedApiKeyProvider(mi.providerId);

                    // For the ollama provider the key box shows a fixed "Any" and is disabled;
                    // SaveJson writes that same value for the provider.
                    if (isOllama)
                    {
                        cboApiKey.Items.Clear();
                        cboApiKey.Text = "Any";
                        cboApiKey.Enabled = false;
                        cboApiKey.BackColor = Color.FromArgb(230, 230, 230);
                    }
                    else
                    {
                        PopulateApiKeyCombo(mi.providerId, provider?.apiKey ?? "");
                        // Shared-key providers always show the provider key. Other providers show
                        // the model's own key when it is set, else the provider key. For example,
                        // a model key null with provider key "K1" shows K1.
                        cboApiKey.Text = isSharedApiKeyProvider
                            ? (provider?.apiKey ?? "")
                            : (string.IsNullOrEmpty(model?.apiKey) ? (provider?.apiKey ?? "") : model.apiKey);
                        cboApiKey.Enabled = !isSharedApiKeyProvider;
                        cboApiKey.BackColor = isSharedApiKeyProvider
                            ? Color.FromArgb(230, 230, 230)
                            : Color.White;
                    }

                    // API type order: a forced value for ollama, otherwise the model override when
                    // it is not blank, otherwise the provider's api, otherwise
                    // "openai-completions".
                    var providerApiType = provider?.api ?? "openai-completions"; 
                    var modelApiType = model?.api; 
                    cboApiType.Text = isOllama ? "openai-completions" : (!string.IsNullOrWhiteSpace(modelApiType) ? modelApiType : providerApiType); 
                
                    // The registry ids are loaded and the current id is set as Text afterwards, so
                    // an id missing from the list still shows. If assigning Text selects a
                    // matching item, the selection handler may fill the limits from the registry;
                    // the two assignments below then overwrite them with the resolved values.
                    cboModelId.Items.Clear(); 
                    string[] ids = ModelRegistry.GetModelIds(mi.providerId); 
                    if (ids.Length > 0) cboModelId.Items.AddRange(ids); 
                    cboModelId.Items.Add("手动输入"); 
                    cboModelId.Text = mi.modelId; 
                    txtContext.Text = contextWindow.ToString("N0"); 
                    txtMaxTokens.Text = maxTokens.ToString("N0"); 
                    lblValidationHint.Text = "";
                    txtMaxTokens.BackColor = Color.White;
                    lblModelIdLbl.Visible = true; 
                    cboModelId.Visible = true; 
                    lblContextLbl.Visible = true; 
                    txtContext.Visible = true; 
                    lblMaxTokensLbl.Visible = true; 
                    txtMaxTokens.Visible = true; 
                    lblValidationHint.Visible = true; 
                    lblBaseUrlLbl.Visible = true; 
                    txtBaseUrl.Visible = true; 
                    lblApiKeyLbl.Visible = true; 
                    cboApiKey.Visible = true; 
                    lblApiTypeLbl.Visible = true; 
                    cboApiType.Visible = true; 
                    txtContext.ReadOnly = false; 
                    txtContext.BackColor = Color.White; 
                    // Base URL belongs to the provider, so it is read-only here and only editable
                    // when the provider node itself is selected.
                    txtBaseUrl.ReadOnly = true; 
                    txtBaseUrl.BackColor = Color.FromArgb(230, 230, 230); 
                    cboApiType.Enabled = !isOllama;
                    cboApiType.BackColor = isOllama ? Color.FromArgb(230, 230, 230) : Color.White;
                    cboModelId.Enabled = true; 
                    cboModelId.BackColor = Color.White; 
                    txtMaxTokens.ReadOnly = false; 
                    txtMaxTokens.BackColor = Color.White; 
                    // The label tells the user that the key shown is the provider's key and is not
                    // stored per model.
                    lblApiKeyLbl.Text = isSharedApiKeyProvider ? "API Key（跟随供应商）:" : "API Key:";
                    btnTest.Visible = true; 
                    // The model view puts Save just left of Test at the same height; the provider
                    // view hides Test and moves Save to the left edge of the inputs.
                    btnSave.Top = 225; 
                    btnSave.Left = btnTest.Left - btnSave.Width - 6;
                    btnTest.Top = 225; 
                    grpDetail.Height = 260;
                    grpDetail.Text = "模型详情";
                    grpDetail.Visible = true; 
                    // Runs after the boxes are filled so the registry comparison uses the values
                    // shown, and may replace the hint that was just cleared.
                    ShowOfficialSpecHint();
                }
            else if (e.Node?.Parent == null && e.Node?.Tag == null) 
            { 
                    string providerId = e.Node.Text; 
                    var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == providerId).Value; 
                    // Clearing currentModel makes SaveJson write the panel into the provider
                    // entry.
                    currentModel = null; 

                    txtBaseUrl.Text = provider?.baseUrl ?? ""; 
                    bool isOllama = string.Equals(providerId, "ollama", StringComparison.OrdinalIgnoreCase);

                    if (isOllama)
                    {
                        cboApiKey.Items.Clear();
                        cboApiKey.Text = "Any";
                        cboApiKey.Enabled = false;
                        cboApiKey.BackColor = Color.FromArgb(230, 230, 230);
                    }
                    else
                    {
                        // Unlike the model view, the key box stays enabled even for the shared-key
                        // provider, because the key edited here is the one its models inherit.
                        PopulateApiKeyCombo(providerId, provider?.apiKey ?? "");
                        cboApiKey.Text = provider?.apiKey ?? "";
                        cboApiKey.Enabled = true;
                        cboApiKey.BackColor = Color.White;
                    }
                    cboApiType.Text = isOllama ? "openai-completions" : (provider?.api ?? "openai-completions"); 
                    lblModelIdLbl.Visible = false; 
                    cboModelId.Visible = false; 
                    lblContextLbl.Visible = false; 
                    txtContext.Visible = false; 
                    lblMaxTokensLbl.Visible = false; 
                    txtMaxTokens.Visible = false; 
                    lblValidationHint.Visible = false; 
                    lblBaseUrlLbl.Visible = true; 
                    txtBaseUrl.Visible = true; 
                    lblApiKeyLbl.Visible = true; 
                    cboApiKey.Visible = true; 
                    lblApiTypeLbl.Visible = true; 
                    cboApiType.Visible = true; 
                    txtBaseUrl.ReadOnly = false; 
                    txtBaseUrl.BackColor = Color.White; 
                    cboApiType.Enabled = !isOllama;
                    cboApiType.BackColor = isOllama ? Color.FromArgb(230, 230, 230) : Color.White;
                    lblApiKeyLbl.Text = "API Key:";
                    btnTest.Visible = false; 
                    btnSave.Top = 225; 
                    btnSave.Left = 90;
                    grpDetail.Height = 260;
                    grpDetail.Text = "供应商详情: " + providerId;
                    grpDetail.Visible = true; 
            } 
            else 
            { 
                    // Hiding the panel and clearing currentModel keeps a later save from writing
                    // stale model fields.
                    currentModel = null; 
                    grpDetail.Visible = false; 
            } 
        } 

        /// <summary>
        /// Parses both boxes, using 0 when one is not a number, and asks the registry how they
        /// differ from the official values. The non-empty differences are joined with " | " in
        /// amber. When both differences are empty, the existing hint is left as it is.
        /// </summary>
        private void ShowOfficialSpecHint()
        {
            if (currentModel == null) return;
            if (!int.TryParse(txtContext.Text.Replace(",", ""), out int contextWindow)) contextWindow = 0;
            if (!int.TryParse(txtMaxTokens.Text.Replace(",", ""), out int maxTokens)) maxTokens = 0;
            ModelRegistry.CompareWithOfficial(currentModel.providerId, currentModel.modelId, contextWindow, maxTokens, out string contextDiff, out string maxTokensDiff);
            if (!string.IsNullOrEmpty(contextDiff) || !string.IsNullOrEmpty(maxTokensDiff))
            {
                lblValidationHint.ForeColor = Color.FromArgb(180, 100, 0);
                lblValidationHint.Text = string.Join(" | ", new[] { contextDiff, maxTokensDiff }.Where(s => !string.IsNullOrEmpty(s)));
            }
        }

        /// <summary>
        /// Right-click selects the node under the cursor first, because ctxTree_Opening and every
        /// context action read SelectedNode rather than the clicked location.
        /// </summary>
        private void treeModels_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && treeModels.GetNodeAt(e.Location) is TreeNode node) treeModels.SelectedNode = node;
        }

        /// <summary>
        /// Double-clicking a model copies "/model provider/id" to the clipboard and shows a toast;
        /// provider nodes are ignored because their Tag is not a ModelInfo.
        /// </summary>
        private void treeModels_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            ModelInfo mi = e.Node?.Tag as ModelInfo;
            if (mi == null) return;
            string cmd = "/model " + mi.fullName;
            Clipboard.SetText(cmd);
            lblStatus.Text = "命令 " + cmd + " 已复制到剪贴板，可以去 Ctrl+V 使用";
            // Uses the full name from the tree tag, which BuildTree built from the trimmed id, so
            // it matches the snapshot keys taken after de-duplication.
            bool changed = IsModelChanged(mi.fullName, mi.providerId, mi.modelId);
            // The event location is in tree client coordinates and is converted to screen
            // coordinates for placing the borderless toast form.
            var screenAnchor = treeModels.PointToScreen(e.Location);
            ShowCopyToast(cmd, screenAnchor, changed);
        }

        /// <summary>
        /// Closes and disposes any previous toast and timer first, so rapid double-clicks replace
        /// the toast instead of stacking. The new toast is sized from the measured text, placed
        /// beside the anchor, and closed by a 2-second timer.
        /// </summary>
        private void ShowCopyToast(string cmd, System.Drawing.Point screenAnchor, bool modelChanged = false)
        {
            _toastTimer?.Stop();
            _toastTimer?.Dispose();
            _toastForm?.Close();
            _toastForm?.Dispose();

            string msg = "✔ 已复制：" + cmd + "\n可按 Ctrl+V 粘贴使用";
            // The restart warning appears only when IsModelChanged reports a difference from the
            // load-time state or a change saved since load.
            if (modelChanged) msg += "\n⚠️ 此模型已修改，需重启 OpenClaw 网关生效";
            Form toast = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(255, 240, 240),
                Opacity = 0.95
            };
            Label lbl = new Label
            {
                Text = msg,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(160, 0, 0),
                Font = new Font("Microsoft YaHei UI", 9.5f),
                Padding = new Padding(10, 6, 10, 6),
                Dock = DockStyle.Fill
            };
            toast.Controls.Add(lbl);

            using (Graphics g = lbl.CreateGraphics())
            {
                // The text is measured with a 320-pixel wrap width, then padding is added: text
                // measuring 300 by 40 gives a 328 by 60 toast.
                SizeF sz = g.MeasureString(msg, lbl.Font, 320);
                int w = (int)sz.Width + 28;
                int h = (int)sz.Height + 20;
                toast.Size = new Size(w, h);
                lbl.Size = toast.ClientSize;

                // The toast starts 16 pixels right of the anchor and is centred vertically on it.
                // It is flipped to the left side when it would cross the right edge of the work
                // area. Example: anchor x 1800, width 328, right edge 1920 gives 1816+328 > 1920,
                // so x = 1800-328-8 = 1464.
                int x = screenAnchor.X + 16;
                int y = screenAnchor.Y - h / 2;
                var workArea = Screen.FromPoint(screenAnchor).WorkingArea;
                if (x + w > workArea.Right) x = screenAnchor.X - w - 8;
                // The vertical clamps keep a 4-pixel margin from the top and bottom of the work
                // area.
                if (y < workArea.Top) y = workArea.Top + 4;
                if (y + h > workArea.Bottom) y = workArea.Bottom - h - 4;

                toast.Location = new Point(x, y);
                // Paint draws a rounded border with a 6-pixel corner radius and a short dashed
                // arrow at the bottom centre; the pens and path are disposed at the end of each
                // paint.
                toast.Paint += (s, pe) =>
                {
                    using (var penBorder = new Pen(Color.FromArgb(200, 60, 60), 1.5f))
                    {
                        pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        var rect = new Rectangle(0, 0, toast.Width - 1, toast.Height - 1);
                        int radius = 6;
                        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            // Each arc is a quarter of a 12 by 12 ellipse, drawn clockwise from
                            // top-left (start 180 degrees) through top-right, bottom-right and
                            // bottom-left; CloseFigure joins them into the outline.
                            path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                            path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                            path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                            path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                            path.CloseFigure();
                            pe.Graphics.DrawPath(penBorder, path);
                            using (var penTail = new Pen(Color.FromArgb(200, 60, 60), 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash, EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
                            pe.Graphics.DrawLine(penTail,
                            new PointF(toast.Width / 2, toast.Height - 8),
                            new PointF(toast.Width / 2, toast.Height - 1));
                        }
                    }
                };

                _toastForm = toast;
                toast.Show();
                // The tick closes and disposes the form and stops the timer; the stopped timer
                // itself is disposed at the start of the next ShowCopyToast.
                _toastTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                _toastTimer.Tick += (s, _) =>
                {
                    _toastTimer.Stop();
                    _toastForm?.Close();
                    _toastForm?.Dispose();
                    _toastForm = null;
                };
                _toastTimer.Start();
            }
        }

        /// <summary>
        /// Duplicate and delete are shown only for model nodes, add-model and delete-provider only
        /// for provider roots. The menu is cancelled for any other node and when nothing is
        /// selected.
        /// </summary>
        private void ctxTree_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TreeNode node = treeModels.SelectedNode;
            bool isModelNode = node?.Tag is ModelInfo;
            bool isProviderNode = node != null && node.Tag == null && node.Parent == null;
            ctxDuplicate.Visible = isModelNode;
            ctxDelete.Visible = isModelNode;
            ctxAddModel.Visible = isProviderNode;
            // Provider roots get the "add model" caption; the other caption can never be seen,
            // because the item is hidden whenever that branch applies.
            ctxAddModel.Text = isProviderNode ? "增加模型" : "创建新模型";
            ctxDeleteProvider.Visible = isProviderNode;
            if (!isModelNode && !isProviderNode) { e.Cancel = true; }
        }

        /// <summary>
        /// Order matters: parse, schema check, deserialize, de-duplicate, snapshot, reset saved
        /// changes, rebuild the tree, then reselect. Snapshots are taken after de-duplication so
        /// their keys use the trimmed ids. Any exception, such as invalid JSON or an IO error, only
        /// shows a message and keeps the previous config.
        /// </summary>
        public void LoadJson()
        {
            try
            {
                // A missing file only sets the status; the previous config and tree stay as they
                // were.
                if (!File.Exists(currentFilePath)) { lblStatus.Text = "文件不存在: " + currentFilePath; return; }
                rawJsonText = File.ReadAllText(currentFilePath);
                using var doc = JsonDocument.Parse(rawJsonText);
                // On failure the config is set to null, which blocks every write path, but the
                // tree is not rebuilt, so it still shows the earlier content.
                if (!SchemaValidator.Validate(doc, out string schemaError))
                {
                    currentConfig = null;
                    currentModel = null;
                    MessageBox.Show(schemaError, "Schema 验证失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lblStatus.Text = "Schema 验证失败";
                    return;
                }
                // Case-insensitive binding lets JSON property names match the C# members
                // regardless of letter case.
                currentConfig = JsonSerializer.Deserialize<OpenClawConfig>(rawJsonText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // De-duplication changes only memory; the file keeps its duplicates until the next
                // write.
                int dupRemoved = DeduplicateModelsInConfig();
                TakeModelSnapshots();
                _savedChangedModels.Clear();
                BuildTree();
                // currentModel still holds the ModelInfo from before the rebuild. Reselecting by
                // its full name makes AfterSelect set currentModel to the new node's ModelInfo, so
                // a reload or undo keeps the selection when the model still exists.
                SelectAndHighlightModel(currentModel?.fullName);
                if (dupRemoved > 0)
                    lblStatus.Text = $"已加载 {CountModels()} 个模型（清理重复 {dupRemoved} 项） · {currentFilePath}";
                else
                    lblStatus.Text = $"已加载 {CountModels()} 个模型 · {currentFilePath}";
            }
            catch (Exception ex) { MessageBox.Show("读取失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); lblStatus.Text = "读取失败"; }
        }

        // 当前文件未通过 Schema 验证时拦截写入，以防覆盖原配置；返回 true 表示已拦截
        private bool RefuseUnvalidatedFile()
        {
            // Only a null config is refused, so a config that passed the schema check passes here
            // even if its providers are empty.
            if (currentConfig != null) return false;
            MessageBox.Show("当前文件未通过 Schema 验证，已禁止保存以防止覆盖原配置。\n请先打开一个包含 models/providers 的 OpenClaw 配置文件。", "禁止保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            lblStatus.Text = "未通过 Schema 验证，保存已拦截";
            return true;
        }

        /// <summary>
        /// Validates, backs up, pushes the undo text, copies the panel into the model or provider
        /// entry, normalizes keys, registers aliases, writes the file, then rebuilds the tree and
        /// reselects. Returns false when the file is missing, the config is unvalidated, the user
        /// declines a prompt or an exception occurs.
        /// </summary>
        private bool SaveJson()
        {
            try
            {
                // A missing file returns false without any message.
                if (!File.Exists(currentFilePath)) return false;
                if (RefuseUnvalidatedFile()) return false;
                if (currentModel != null)
                {
                    string renamedId = NormalizeModelId(cboModelId.Text);
                    // Refuses a rename to an id that another model (a different exact id) already
                    // has after trimming and ignoring case. Example: renaming "gpt-4" to " GPT-4o"
                    // is refused when "gpt-4o" exists, while renaming "abc" to "ABC" is allowed
                    // because the model compared against itself is skipped.
                    if (currentConfig.models?.providers?.GetValueOrDefault(currentModel.providerId)?.models?.Any(x => x.id != currentModel.modelId && string.Equals(NormalizeModelId(x.id), renamedId, StringComparison.OrdinalIgnoreCase)) == true) { MessageBox.Show("模型 ID 已存在：" + renamedId, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                    // These parsed values are used only for validation; an unparsable box becomes
                    // 0 here.
                    int.TryParse(txtContext.Text.Replace(",", "").Trim(), out int newContextWindow);
                    int.TryParse(txtMaxTokens.Text.Replace(",", "").Trim(), out int newMaxTokens);
                    ModelRegistry.Validate(newContextWindow, newMaxTokens, out List<string> errors, out List<string> warnings);
                    // Errors prompt first, and warnings prompt only when there are no errors.
                    // Declining either prompt returns before any backup or write.
                    if (errors.Count > 0)
                    {
                        var result = MessageBox.Show("以下问题需要修复：\n\n" + string.Join("\n", errors.Select(e => "· " + e)) + "\n\n是否仍然保存？", "校验错误", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (result != DialogResult.Yes) return false;
                    }
                    else if (warnings.Count > 0)
                    {
                        var result = MessageBox.Show("以下值可能不合理：\n\n" + string.Join("\n", warnings.Select(w => "· " + w)) + "\n\n是否仍然保存？", "校验警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (result != DialogResult.Yes) return false;
                    }
                }
                List<string> missing = new List<string>();
                if (currentModel != null)
                {
                    if (string.IsNullOrWhiteSpace(cboModelId.Text)) missing.Add("模型名称");
                    if (string.IsNullOrWhiteSpace(txtContext.Text)) missing.Add("上下文");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(txtBaseUrl.Text)) missing.Add("Base URL");
                    if (string.IsNullOrWhiteSpace(cboApiKey.Text)) missing.Add("API Key");
                    if (string.IsNullOrWhiteSpace(cboApiType.Text)) missing.Add("API 类型");
                }
                // The backup and undo push run before the in-memory edits and the write, so the
                // undo stack receives the file text as it was before this save.
                BackupManager.CreateBackup(currentFilePath);
                undoRedo.Push(rawJsonText);
                if (currentModel != null)
                {
                    var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == currentModel.providerId).Value;
                    if (provider?.models != null)
                    {
                        var m = provider.models.FirstOrDefault(x => x.id == currentModel.modelId);
                        if (m != null)
                        {
                            // A rename drops the old alias key. EnsureAgentsRegistration later
                            // adds the new key with the new id as its alias. currentModel is
                            // updated so the reselect after BuildTree finds the renamed node.
                            string newId = cboModelId.Text.Trim();
                            if (!string.IsNullOrWhiteSpace(newId) && newId != m.id)
                            {
                                string oldFull = currentModel.providerId + "/" + m.id;
                                string newFull = currentModel.providerId + "/" + newId;
                                currentConfig?.agents?.defaults?.models?.Remove(oldFull);
                                m.id = newId;
                                m.name = newId;
                                currentModel.modelId = newId;
                                currentModel.fullName = newFull;
                            }
                            // A positive parsed value replaces the stored one. Otherwise the
                            // stored value is kept unless it is not positive, in which case 8192
                            // for context or 4096 for output is used. For example, "abc" over a
                            // stored 0 becomes 8192.
                            if (int.TryParse(txtContext.Text.Replace(",", "").Trim(), out int contextWindow) && contextWindow > 0) m.contextWindow = contextWindow;
                            else if (m.contextWindow <= 0) m.contextWindow = 8192;
                            if (int.TryParse(txtMaxTokens.Text.Replace(",", "").Trim(), out int maxTokens) && maxTokens > 0) m.maxTokens = maxTokens;
                            else if (m.maxTokens <= 0) m.maxTokens = 4096;
                            bool isOllama = string.Equals(currentModel.providerId, "ollama", StringComparison.OrdinalIgnoreCase);
                            bool isSharedApiKeyProvider = IsSharedApiKeyProvider(currentModel.providerId);
                            if (!isOllama)
                            {
                                if (isSharedApiKeyProvider)
                                {
                                    m.apiKey = null;
                                }
                                else
                                {
                                    string chosenApiKey = cboApiKey.Text.Trim();
                                    // The model key is stored only when it differs from the
                                    // provider key; an empty or matching key becomes null so the
                                    // model inherits. With provider key "K1", choosing "K1" stores
                                    // null and choosing "K2" stores "K2".
                                    m.apiKey = (!string.IsNullOrEmpty(chosenApiKey) && chosenApiKey != (provider.apiKey ?? "")) ? chosenApiKey : null;
                                }

                                string chosenApi = cboApiType.Text.Trim();
                                string providerApi = (provider.api ?? "openai-completions").Trim();
                                // The same inheritance rule applies to the api type, compared
                                // case-insensitively, with a null provider api counted as
                                // "openai-completions".
                                m.api = (string.IsNullOrEmpty(chosenApi) || string.Equals(chosenApi, providerApi, StringComparison.OrdinalIgnoreCase)) ? null : chosenApi;
                            }
                            else
                            {
                                m.apiKey = null;
                                m.api = null;
                            }
                            // reasoning is refreshed from the registry only for ids it knows; for
                            // other ids the stored flag stays.
                            var meta = ModelRegistry.GetModelMeta(currentModel.providerId, m.id);
                            if (meta != null) m.reasoning = meta.Reasoning;
                        }
                    }
                }
                else
                {
                    // With no model selected, the provider is found from the selected root node's
                    // text, which BuildTree sets to the provider key.
                    var selectedNode = treeModels.SelectedNode;
                    if (selectedNode != null && selectedNode.Parent == null && selectedNode.Tag == null)
                    {
                        string providerId = selectedNode.Text;
                        var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == providerId).Value;
                        if (provider != null)
                        {
                            provider.baseUrl = txtBaseUrl.Text.Trim();
                            if (string.Equals(providerId, "ollama", StringComparison.OrdinalIgnoreCase))
                            {
                                // The ollama provider always gets the fixed key and API type,
                                // whatever the panel shows.
                                provider.apiKey = "Any";
                                provider.api = "openai-completions";
                            }
                            else
                            {
                                provider.apiKey = cboApiKey.Text.Trim();
                                provider.api = cboApiType.Text.Trim();
                            }
                        }
                    }
                }
                // Both steps change currentConfig, so they must run before serialization to appear
                // in the written JSON.
                NormalizeSharedApiKeyProviders();
                EnsureAgentsRegistration();
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(currentConfig, options);
                File.WriteAllText(currentFilePath, json);
                // Updating the raw text makes the next undo push contain this saved version.
                rawJsonText = json;
                MarkSavedChanges();
                // The selection is captured before BuildTree clears the tree. A provider node is
                // later found again by its text, because the rebuilt tree contains new node
                // objects.
                var savedFullName = currentModel?.fullName;
                TreeNode providerNodeToSelect = null;
                if (currentModel == null)
                {
                    if (treeModels.SelectedNode?.Parent == null)
                        providerNodeToSelect = treeModels.SelectedNode;
                }
                BuildTree();
                if (!string.IsNullOrEmpty(savedFullName))
                {
                    SelectAndHighlightModel(savedFullName);
                }
                else if (providerNodeToSelect != null)
                {
                    string providerName = providerNodeToSelect.Text;
                    foreach (TreeNode n in treeModels.Nodes)
                    {
                        if (n.Text == providerName)
                        {
                            treeModels.SelectedNode = n;
                            n.EnsureVisible();
                            treeModels.Focus();
                            // Called explicitly so the panel is refilled from the rebuilt data for
                            // the provider root.
                            treeModels_AfterSelect(treeModels, new TreeViewEventArgs(n));
                            break;
                        }
                    }
                }
                lblStatus.Text = "已保存：" + currentFilePath;
                return true;
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Runs the write part of SaveJson without reading the panel or validating: backup, undo
        /// push, key normalization, alias registration, serialize and write. Structural edits that
        /// already changed currentConfig use it. It returns silently for a missing file or
        /// unvalidated config and leaves the tree to the caller.
        /// </summary>
        private void AutoSaveJson()
        {
            try
            {
                if (!File.Exists(currentFilePath)) return;
                if (currentConfig == null) return;
                BackupManager.CreateBackup(currentFilePath);
                undoRedo.Push(rawJsonText);
                NormalizeSharedApiKeyProviders();
                EnsureAgentsRegistration();
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(currentConfig, options);
                File.WriteAllText(currentFilePath, json);
                rawJsonText = json;
                MarkSavedChanges();
            }
            catch (Exception ex) { MessageBox.Show("自动保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Records one signature per model after de-duplication. Example: id "gpt-4o", context
        /// 128000, no model key, provider key "K1" and provider api "openai-completions" give
        /// "gpt-4o|128000|K1|openai-completions".
        /// </summary>
        private void TakeModelSnapshots()
        {
            _originalModelSnapshots.Clear();
            if (currentConfig?.models?.providers == null) return;
            foreach (var pkv in currentConfig.models.providers)
            {
                if (pkv.Value?.models == null) continue;
                foreach (var m in pkv.Value.models)
                {
                    string key = pkv.Key + "/" + m.id;
                    _originalModelSnapshots[key] = $"{m.id}|{m.contextWindow}|{m.apiKey ?? pkv.Value.apiKey}|{m.api ?? pkv.Value.api}";
                }
            }
        }

        /// <summary>
        /// Builds the same signature from the live config; returns null when the provider or model
        /// is gone, which never equals a stored snapshot.
        /// </summary>
        private string GetCurrentModelSnapshot(string providerId, string modelId)
        {
            var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == providerId).Value;
            if (provider?.models == null) return null;
            var m = provider.models.FirstOrDefault(x => x.id == modelId);
            if (m == null) return null;
            return $"{m.id}|{m.contextWindow}|{m.apiKey ?? provider.apiKey}|{m.api ?? provider.api}";
        }

        /// <summary>
        /// Checks in order: a change saved since load, then a missing snapshot (a model added or
        /// renamed since load), then live versus original. For example, a duplicated model has no
        /// snapshot and reports true.
        /// </summary>
        private bool IsModelChanged(string fullName, string providerId, string modelId)
        {
            if (_savedChangedModels.Contains(fullName)) return true;
            if (!_originalModelSnapshots.ContainsKey(fullName)) return true;
            string original = _originalModelSnapshots[fullName];
            string current = GetCurrentModelSnapshot(providerId, modelId);
            return current != original;
        }

        /// <summary>
        /// After each write, adds every model whose signature differs from its load-time snapshot
        /// or has none. It never removes entries, so reverting a value still reports a change until
        /// LoadJson clears the set.
        /// </summary>
        private void MarkSavedChanges()
        {
            if (currentConfig?.models?.providers == null) return;
            foreach (var pkv in currentConfig.models.providers)
            {
                if (pkv.Value?.models == null) continue;
                foreach (var m in pkv.Value.models)
                {
                    string key = pkv.Key + "/" + m.id;
                    string cur = $"{m.id}|{m.contextWindow}|{m.apiKey ?? pkv.Value.apiKey}|{m.api ?? pkv.Value.api}";
                    if (!_originalModelSnapshots.TryGetValue(key, out string orig) || orig != cur)
                        _savedChangedModels.Add(key);
                }
            }
        }

        /// <summary>
        /// Creates the agents.defaults.models chain when absent, then adds an alias "provider/id"
        /// pointing to the id for each model without one. Existing aliases are never removed or
        /// changed. The status text appears only when something was added, and SaveJson overwrites
        /// it afterwards.
        /// </summary>
        private void EnsureAgentsRegistration()
        {
            if (currentConfig?.models?.providers == null) return;
            if (currentConfig.agents == null) currentConfig.agents = new AgentsConfig();
            if (currentConfig.agents.defaults == null) currentConfig.agents.defaults = new AgentDefaults();
            if (currentConfig.agents.defaults.models == null) currentConfig.agents.defaults.models = new Dictionary<string, ModelAlias>();
            var aliases = currentConfig.agents.defaults.models;
            int added = 0;
            foreach (var pkv in currentConfig.models.providers)
            {
                if (pkv.Value?.models == null) continue;
                foreach (var m in pkv.Value.models)
                {
                    string fullRef = pkv.Key + "/" + m.id;
                    if (!aliases.ContainsKey(fullRef))
                    {
                        aliases[fullRef] = new ModelAlias { alias = m.id };
                        added++;
                    }
                }
            }
            if (added > 0)
                lblStatus.Text = $"自动注册了 {added} 个模型到 agents.defaults.models";
        }

        private void DeleteSelectedModel()
        {
            // Only model nodes qualify; the confirmation comes before any change to memory.
            var mi = treeModels.SelectedNode?.Tag as ModelInfo; if (mi == null) return;
            if (MessageBox.Show("确定删除模型 " + mi.fullName + "？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == mi.providerId).Value;
            if (provider?.models == null) return;
            // The ModelInfo id is the trimmed id that de-duplication also wrote into the config,
            // so this exact comparison finds the entry.
            provider.models.RemoveAll(x => x.id == mi.modelId);
            currentConfig?.agents?.defaults?.models?.Remove(mi.fullName);
            BuildTree();
            currentModel = null;
            // The chained assignment clears the model id, context and key boxes in one statement.
            cboModelId.Text = txtContext.Text = cboApiKey.Text = "";
            // The deletion is written at once, and the pre-delete text goes onto the undo stack.
            AutoSaveJson();
            lblStatus.Text = "已删除模型：" + mi.fullName + "（已自动保存）";
        }

        private void DeleteSelectedProvider()
        {
            TreeNode node = treeModels.SelectedNode;
            // Only untagged root nodes, which are providers, can be deleted here.
            if (node == null || node.Tag is ModelInfo || node.Parent != null) return;
            string providerId = node.Text;
            if (MessageBox.Show("确定删除供应商 '" + providerId + "' 及其所有模型？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (currentConfig?.models?.providers == null) return;
            var provider = currentConfig.models.providers.GetValueOrDefault(providerId);
            if (provider?.models != null)
            {
                // Aliases of the provider's models are removed before the provider entry itself,
                // while its model list is still reachable.
                if (currentConfig.agents?.defaults?.models != null)
                {
                    foreach (var m in provider.models)
                    {
                        currentConfig.agents.defaults.models.Remove(providerId + "/" + m.id);
                    }
                }
            }
            currentConfig.models.providers.Remove(providerId);
            BuildTree();
            currentModel = null;
            cboModelId.Text = txtContext.Text = cboApiKey.Text = "";
            grpDetail.Visible = false;
            AutoSaveJson();
            lblStatus.Text = "已删除供应商：" + providerId + "（已自动保存）";
        }

        /// <summary>
        /// Reads the dialog values (the key is not trimmed), rejects an empty id or URL and an
        /// existing provider id. It creates the models section with mode "merge" when absent, and
        /// forces the fixed key and type for the ollama provider. The new provider starts with no
        /// models and is saved at once.
        /// </summary>
        private void AddProvider()
        {
            if (RefuseUnvalidatedFile()) return;
            using (var dlg = new AddProviderDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                string providerName = dlg.ProviderId.Trim();
                string baseUrl = dlg.BaseUrl.Trim();
                string apiKey = dlg.ApiKeyValue;
                string apiType = dlg.ApiType.Trim();
                if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(baseUrl)) { MessageBox.Show("供应商ID和BaseURL不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (currentConfig.models == null) { currentConfig.models = new ModelsConfig { mode = "merge", providers = new Dictionary<string, ProviderConfig>() }; }
                if (currentConfig.models.providers == null) { currentConfig.models.providers = new Dictionary<string, ProviderConfig>(); }
                if (currentConfig.models.providers.ContainsKey(providerName)) { MessageBox.Show("供应商 '" + providerName + "' 已存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (string.Equals(providerName, "ollama", StringComparison.OrdinalIgnoreCase))
                {
                    apiKey = "Any";
                    apiType = "openai-completions";
                }
                // A blank api type falls back to "openai-completions".
                currentConfig.models.providers[providerName] = new ProviderConfig { baseUrl = baseUrl, apiKey = apiKey, api = string.IsNullOrWhiteSpace(apiType) ? "openai-completions" : apiType, models = new List<ModelDefinition>() };
                BuildTree(); AutoSaveJson();
                lblStatus.Text = "已添加供应商：" + providerName + "（已自动保存）";
            }
        }

        private void CreateDemoProvider()
        {
            // Adds the provider with this model when the provider is missing, otherwise only the
            // model when its id is absent; existing providers and models are never overwritten. It
            // also adds the alias, and it depends on the models and agents chain created below.
            void EnsureProviderAndModel(string pId, string mId, string key, string baseUrl, int context, int maxTokens)
            {
                if (currentConfig.models.providers.ContainsKey(pId))
                {
                    var p = currentConfig.models.providers[pId];
                    p.models ??= new List<ModelDefinition>();
                    if (!p.models.Any(m => m.id == mId))
                        p.models.Add(new ModelDefinition { id = mId, name = mId, contextWindow = context, maxTokens = maxTokens, reasoning = false });
                }
                else
                {
                    currentConfig.models.providers[pId] = new ProviderConfig
                    {
                        baseUrl = baseUrl, apiKey = key, api = "openai-completions",
                        models = new List<ModelDefinition> { new ModelDefinition { id = mId, name = mId, contextWindow = context, maxTokens = maxTokens, reasoning = false } }
                    };
                }
                string fullRef = pId + "/" + mId;
                if (!currentConfig.agents.defaults.models.ContainsKey(fullRef))
                    currentConfig.agents.defaults.models[fullRef] = new ModelAlias { alias = mId };
            }

            // The validation check and the null-filling steps must run before any call to the
            // local function, which dereferences these sections directly.
            if (RefuseUnvalidatedFile()) return;
            if (currentConfig.models == null) currentConfig.models = new ModelsConfig { mode = "merge", providers = new Dictionary<string, ProviderConfig>() };
            if (currentConfig.models.providers == null) currentConfig.models.providers = new Dictionary<string, ProviderConfig>();
            if (currentConfig.agents == null) currentConfig.agents = new AgentsConfig();
            if (currentConfig.agents.defaults == null) currentConfig.agents.defaults = new AgentDefaults();
            if (currentConfig.agents.defaults.models == null) currentConfig.agents.defaults.models = new Dictionary<string, ModelAlias>();

            // Each model in the returned list is added under the shared-key provider with its own
            // context and output limits; source, TTL and URL of the list are shown in the final
            // status.
            var clawgooModelList = ModelListService.GetWelraviaModelsWithStatus(false);

            foreach (var rm in clawgooModelList.models)
            {
                EnsureProviderAndModel("welravia", rm.id, "请在www.apikey-portal.example中获得你的ApiKey",
                    "https://api.model-gateway.example/v1", rm.contextWindow, rm.maxTokens);
            }

            // Only when this local file exists are the extra fixed providers and models added.
            if (File.Exists(@"C:\user_login\123.txt"))
            {
                EnsureProviderAndModel("poe", "glm-5", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 128000, 8192);
                EnsureProviderAndModel("poe", "minimax-m2.7", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 65536, 8192);
                EnsureProviderAndModel("poe", "gpt-5.4", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 128000, 16384);
                EnsureProviderAndModel("poe", "claude-opus-4.6", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 200000, 8192);
                EnsureProviderAndModel("poe", "claude-sonnet-4.6", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 200000, 8192);
                EnsureProviderAndModel("poe", "gemini-3.1-flash-lite", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 1000000, 8192);
                EnsureProviderAndModel("poe", "gemini-3.1", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 1000000, 8192);
                EnsureProviderAndModel("poe", "gpt-5.3-codex", "YOUR_POE_API_KEY",
                    "https://api.poe.com/v1", 1000000, 8192);
                EnsureProviderAndModel("我的质谱", "glm-5", "YOUR_ZHIPU_API_KEY",
                    "https://open.bigmodel.cn/api/paas/v4", 1000000, 8192);
            }

            BuildTree();
            // Selecting is skipped when that full name is not in the rebuilt tree.
            SelectAndHighlightModel("welravia/deepseek-chat");
            AutoSaveJson();
            lblStatus.Text = $"Demo：已创建 welravia等模型（来源:{clawgooModelList.source}，TTL:{clawgooModelList.ttlSec}s，URL:{clawgooModelList.remoteUrl}）（已自动保存）";
        }

        /// <summary>
        /// Asks first, then checks validation, then replaces the whole models section with one
        /// provider holding one model. Only the agents.defaults.models map is replaced; other agent
        /// settings stay. It selects the new model and autosaves; if the node cannot be found,
        /// nothing is written and only memory is reset.
        /// </summary>
        private void ResetToDefault()
        {
            if (MessageBox.Show("确定恢复缺省？这会删除其他所有供应商和模型，只保留 baidu/ernie-3.5-8k。建议先点右上角的【备份】", "恢复缺省", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (RefuseUnvalidatedFile()) return;
            currentConfig.models = new ModelsConfig { mode = "merge", providers = new Dictionary<string, ProviderConfig> { ["免费小模型【测试用】"] = new ProviderConfig { baseUrl = "https://qianfan.baidubce.com/v2", apiKey = "YOUR_QIANFAN_API_KEY", api = "openai-completions", models = new List<ModelDefinition> { new ModelDefinition { id = "ernie-3.5-8k", name = "ernie-3.5-8k", contextWindow = 65536, maxTokens = 8192, reasoning = false } } } } };
            if (currentConfig.agents == null) currentConfig.agents = new AgentsConfig();
            if (currentConfig.agents.defaults == null) currentConfig.agents.defaults = new AgentDefaults();
            currentConfig.agents.defaults.models = new Dictionary<string, ModelAlias> { ["免费小模型【测试用】/ernie-3.5-8k"] = new ModelAlias { alias = "ernie-3.5-8k" } };
            BuildTree();
            TreeNode targetModelNode = null;
            // The provider node is found by its text, which BuildTree sets from the dictionary
            // key, compared case-insensitively.
            TreeNode providerNode = treeModels.Nodes.Cast<TreeNode>().FirstOrDefault(n => string.Equals(n.Text, "免费小模型【测试用】", StringComparison.OrdinalIgnoreCase));
            if (providerNode != null)
            {
                targetModelNode = providerNode.Nodes.Cast<TreeNode>().FirstOrDefault(n =>
                {
                    var mi = n.Tag as ModelInfo;
                    return mi != null && mi.fullName == "免费小模型【测试用】/ernie-3.5-8k";
                });
            }
            if (targetModelNode != null && providerNode != null)
            {
                // Collapsing everything and expanding only the target provider inside one update
                // leaves just the restored model visible.
                treeModels.BeginUpdate();
                treeModels.CollapseAll();
                providerNode.Expand();
                treeModels.SelectedNode = targetModelNode;
                targetModelNode.EnsureVisible();
                treeModels.Focus();
                treeModels.EndUpdate();

                treeModels_AfterSelect(treeModels, new TreeViewEventArgs(targetModelNode));
                grpDetail.Visible = true;
                AutoSaveJson();
                lblStatus.Text = "已恢复缺省：仅保留 baidu/ernie-3.5-8k（已自动保存）";
            }
            else
            {
                grpDetail.Visible = false;
                currentModel = null;
                cboModelId.Text = txtContext.Text = cboApiKey.Text = "";
                lblStatus.Text = "恢复缺省后未能定位到 baidu/ernie-3.5-8k";
            }
        }

        /// <summary>
        /// Works only on a provider root. It offers suggestions from AddProviderDialog, then
        /// rejects a blank id or an id already present after trimming and ignoring case. Limits and
        /// reasoning come from the registry, else 65536, 8192 and false. The change stays in memory
        /// until the user saves.
        /// </summary>
        private void AddModelForSelectedProvider()
        {
            TreeNode node = treeModels.SelectedNode;
            if (node == null || node.Tag is ModelInfo || node.Parent != null) return;
            string providerId = node.Text;
            var provider = currentConfig?.models?.providers?.GetValueOrDefault(providerId);
            if (provider == null) return;

            string[] providerModels = AddProviderDialog.GetModelsForProvider(providerId);

            using (var dlg = new InputDialog("添加新模型", "模型名称（可以从供应商的网站获得）：", "new-model", providerModels))
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                var newId = NormalizeModelId(dlg.Value);
                if (string.IsNullOrWhiteSpace(newId)) return;

                provider.models ??= new List<ModelDefinition>();
                if (provider.models.Any(x => string.Equals(NormalizeModelId(x.id), newId, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("模型 ID 已存在：" + newId, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                ModelMeta meta = ModelRegistry.GetModelMeta(providerId, newId);
                int contextWindow = meta?.ContextWindow ?? 65536;
                int maxTokens = meta?.MaxTokens ?? 8192;
                bool reasoning = meta?.Reasoning ?? false;

                provider.models.Add(new ModelDefinition
                {
                    id = newId,
                    name = newId,
                    contextWindow = contextWindow,
                    maxTokens = maxTokens,
                    reasoning = reasoning,
                });

                string fullRef = providerId + "/" + newId;
                // The alias is added only when the alias map already exists; a later save creates
                // the map and registers the model anyway.
                if (currentConfig?.agents?.defaults?.models != null && !currentConfig.agents.defaults.models.ContainsKey(fullRef))
                    currentConfig.agents.defaults.models[fullRef] = new ModelAlias { alias = newId };

                BuildTree();
                SelectAndHighlightModel(fullRef);
                lblStatus.Text = $"已为供应商 {providerId} 增加模型：{newId}（未保存，请点击保存更改）";
            }
        }

        /// <summary>
        /// Undo and Redo go through the file: the manager returns the text to restore, it is
        /// written to disk and LoadJson reparses it. Unsaved in-memory edits are therefore
        /// discarded, and snapshots and change markers are reset against the restored text.
        /// </summary>
        private void Undo() { if (!undoRedo.CanUndo) return; rawJsonText = undoRedo.Undo(rawJsonText); File.WriteAllText(currentFilePath, rawJsonText); LoadJson(); lblStatus.Text = "已撤销"; }
        private void Redo() { if (!undoRedo.CanRedo) return; rawJsonText = undoRedo.Redo(rawJsonText); File.WriteAllText(currentFilePath, rawJsonText); LoadJson(); lblStatus.Text = "已重做"; }

        /// <summary>
        /// Resolves the key and api type (model override first, then provider), builds the endpoint
        /// URL and tries one or more request bodies in order. The loop stops on success, on 401/403
        /// or on any status other than 400. The button is disabled for the whole test and
        /// re-enabled in finally.
        /// </summary>
        private async void TestModelConnection()
        {
            if (currentModel == null) { MessageBox.Show("请先选择一个模型", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == currentModel.providerId).Value;
            if (provider == null) { MessageBox.Show("找不到供应商配置", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            var selectedModel = provider.models?.FirstOrDefault(x => x.id == currentModel.modelId);
            string baseUrl = provider.baseUrl;
            // An empty model key falls back to the provider key, matching how the panel resolves
            // the key.
            string apiKey = string.IsNullOrEmpty(selectedModel?.apiKey) ? (provider.apiKey ?? "") : selectedModel.apiKey;
            string modelId = currentModel.modelId;
            string api = string.IsNullOrWhiteSpace(selectedModel?.api) ? (provider.api?.Trim() ?? "openai-completions") : selectedModel.api.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl)) { MessageBox.Show("供应商缺少 baseUrl", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (string.IsNullOrWhiteSpace(apiKey)) { MessageBox.Show("缺少 API Key（模型和供应商均未配置）", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            lblStatus.Text = "正在检测模型连接...";
            btnTest.Enabled = false;
            try
            {
                // Redirects are not followed, so a redirect is reported as its own 3xx status; the
                // system proxy is used for the request.
                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                    UseProxy = true,
                    Proxy = System.Net.WebRequest.GetSystemWebProxy(),
                    AllowAutoRedirect = false,
                };
                // A new client per test, disposed when the method ends; the 30-second timeout
                // surfaces as TaskCanceledException below.
                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(30);
                baseUrl = baseUrl.Trim();
                string apiUrl = baseUrl.TrimEnd('/');
                bool hasCompletionPath = apiUrl.Contains("/chat/completions", StringComparison.OrdinalIgnoreCase)
                    || apiUrl.Contains("/responses", StringComparison.OrdinalIgnoreCase)
                    || apiUrl.Contains("/messages", StringComparison.OrdinalIgnoreCase);

                if (string.Equals(api, "openai-completions", StringComparison.OrdinalIgnoreCase) && !hasCompletionPath)
                {
                    if (baseUrl.Contains("localhost:11434") || baseUrl.Contains("127.0.0.1:11434"))
                    {
                        apiUrl += "/v1/chat/completions";
                    }
                    else
                    {
                        apiUrl += "/chat/completions";
                    }
                }

                var payloads = new List<object>();
                // Endpoint kind picks the bodies. /responses gets a plain-string input, then a
                // structured input. /messages gets one body. Anything else gets max_tokens, then
                // max_completion_tokens, plus a third shape when "poe" appears in the base URL or
                // api type. Each branch adds at least one body, so response is set after the loop.
                bool isResponses = apiUrl.Contains("/responses", StringComparison.OrdinalIgnoreCase);
                bool isMessages = apiUrl.Contains("/messages", StringComparison.OrdinalIgnoreCase);
                bool isPoe = baseUrl.Contains("poe", StringComparison.OrdinalIgnoreCase) || api.Contains("poe", StringComparison.OrdinalIgnoreCase);

                if (isResponses)
                {
                    payloads.Add(new { model = modelId, input = "hi", max_output_tokens = 16 });
                    payloads.Add(new { model = modelId, input = new[] { new { role = "user", content = new[] { new { type = "input_text", text = "hi" } } } }, max_output_tokens = 16 });
                }
                else if (isMessages)
                {
                    payloads.Add(new { model = modelId, messages = new[] { new { role = "user", content = "hi" } }, max_tokens = 16 });
                }
                else
                {
                    payloads.Add(new { model = modelId, messages = new[] { new { role = "user", content = "hi" } }, max_tokens = 16, stream = false });
                    payloads.Add(new { model = modelId, messages = new[] { new { role = "user", content = "hi" } }, max_completion_tokens = 16, stream = false });
                    if (isPoe)
                    {
                        payloads.Add(new { modelVersion = "1.0", prompt = "query", messages = new[] { new { role = "user", content = "hi" } }, userId = "openclaw-test" });
                    }
                }

                string lastPayloadJson = "";

                // Sends one body with the key in both the Bearer Authorization header and
                // X-Api-Key. TryAddWithoutValidation skips header format checks. The sent JSON is
                // recorded for the retry and the report.
                async Task<(HttpResponseMessage resp, string body)> SendAsync(object payload)
                {
                    var payloadJson = JsonSerializer.Serialize(payload);
                    using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                    request.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                    var resp = await client.SendAsync(request);
                    var body = await resp.Content.ReadAsStringAsync();
                    lastPayloadJson = payloadJson;
                    return (resp, body);
                }

                HttpResponseMessage response = null;
                string responseBody = "";
                string diagnosis = "";
                lastPayloadJson = "";

                foreach (var payload in payloads)
                {
                    (response, responseBody) = await SendAsync(payload);

                    if (response.IsSuccessStatusCode)
                    {
                        diagnosis = "连接成功";
                        break;
                    }

                    if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        // On a 400 whose body says "Expected a value >= N", every token-limit
                        // field in the last body is set to N and sent once more. Example: ">= 32"
                        // turns max_tokens 16 into 32. If nothing changed or the retry fails, the
                        // loop moves on to the next body.
                        var match = System.Text.RegularExpressions.Regex.Match(responseBody, @"Expected a value >=\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Success && int.TryParse(match.Groups[1].Value, out int expectedMin))
                        {
                            diagnosis = $"参数不合法：输出 token 下限至少为 {expectedMin}";
                            var patchedPayload = lastPayloadJson;
                            patchedPayload = System.Text.RegularExpressions.Regex.Replace(patchedPayload, "\"max_output_tokens\"\\s*:\\s*\\d+", $"\"max_output_tokens\":{expectedMin}");
                            patchedPayload = System.Text.RegularExpressions.Regex.Replace(patchedPayload, "\"max_tokens\"\\s*:\\s*\\d+", $"\"max_tokens\":{expectedMin}");
                            patchedPayload = System.Text.RegularExpressions.Regex.Replace(patchedPayload, "\"max_completion_tokens\"\\s*:\\s*\\d+", $"\"max_completion_tokens\":{expectedMin}");
                            if (!string.Equals(patchedPayload, lastPayloadJson))
                            {
                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                                retryRequest.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                                retryRequest.Headers.TryAddWithoutValidation("Accept", "application/json");
                                retryRequest.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                                retryRequest.Content = new StringContent(patchedPayload, Encoding.UTF8, "application/json");
                                response = await client.SendAsync(retryRequest);
                                responseBody = await response.Content.ReadAsStringAsync();
                                lastPayloadJson = patchedPayload;
                                if (response.IsSuccessStatusCode)
                                {
                                    diagnosis = $"连接成功（已自动将最小输出 token 调整为 {expectedMin}）";
                                    break;
                                }
                            }
                            continue;
                        }

                        // Any other 400 is classified by a keyword check on the body, and the loop
                        // tries the next body.
                        if (responseBody.Contains("model", StringComparison.OrdinalIgnoreCase) && (responseBody.Contains("not found", StringComparison.OrdinalIgnoreCase) || responseBody.Contains("invalid", StringComparison.OrdinalIgnoreCase)))
                        {
                            diagnosis = "模型名可能不正确";
                        }
                        else
                        {
                            diagnosis = "请求格式或参数与供应商要求不匹配";
                        }
                        continue;
                    }

                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        diagnosis = "认证失败：API Key 或认证方式不正确";
                        break;
                    }

                    // Any other status ends the loop with the numeric code and reason phrase as
                    // the diagnosis.
                    diagnosis = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                    break;
                }

                // The result shown comes from the last response. A 400 whose body lacks the words
                // connect, timeout and network is reported as reachable but incompatible, with the
                // body sent cut to 500 characters and the response to 700.
                if (response.IsSuccessStatusCode)
                {
                    lblStatus.Text = "✅ 模型 " + currentModel.fullName + " 连接成功！";
                    MessageBox.Show($"模型 {currentModel.fullName} 连接成功！\n\n{diagnosis}\n\nAPI 已响应，配置正确。", "检测成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    if (!responseBody.Contains("connect", StringComparison.OrdinalIgnoreCase) && !responseBody.Contains("timeout", StringComparison.OrdinalIgnoreCase) && !responseBody.Contains("network", StringComparison.OrdinalIgnoreCase))
                    {
                        lblStatus.Text = "⚠️ 参数或格式问题: " + diagnosis;
                        MessageBox.Show($"服务器已响应（状态码 400），说明网络连接基本正常。\n\n诊断：{diagnosis}\n\n请求地址：\n{apiUrl}\n\n最后一次测试请求：\n{lastPayloadJson.Substring(0, Math.Min(500, lastPayloadJson.Length))}\n\n响应内容：\n{responseBody.Substring(0, Math.Min(700, responseBody.Length))}", "网络已通，但参数或接口格式不兼容", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        lblStatus.Text = $"❌ 连接失败: {(int)response.StatusCode}";
                        MessageBox.Show($"连接失败\n\n状态码: {(int)response.StatusCode}\n\n诊断：{diagnosis}\n\n响应:\n{responseBody}", "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    lblStatus.Text = $"❌ 认证失败: {(int)response.StatusCode}";
                    MessageBox.Show($"认证失败\n\n诊断：{diagnosis}\n\n状态码: {(int)response.StatusCode}\n\n响应:\n{responseBody}", "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    lblStatus.Text = $"❌ 连接失败: {(int)response.StatusCode}";
                    MessageBox.Show($"连接失败\n\n诊断：{diagnosis}\n\n状态码: {(int)response.StatusCode} {response.ReasonPhrase}\n\n请求地址:\n{apiUrl}\n\n响应:\n{responseBody}", "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException ex)
            {
                // Catch order matters: HttpRequestException covers DNS and connection failures,
                // and TaskCanceledException covers the client timeout.
                lblStatus.Text = "❌ 网络错误: " + ex.Message;
                MessageBox.Show("网络错误\n\n" + ex.Message + "\n\n可能原因：\n· 网络不通\n· 需要翻墙访问\n· 代理设置不正确", "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (TaskCanceledException)
            {
                lblStatus.Text = "❌ 连接超时";
                MessageBox.Show("连接超时\n\n请求超过30秒未响应。\n\n可能原因：\n· 网络不通\n· 需要翻墙访问\n· 代理设置不正确", "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "❌ 连接异常: " + ex.Message;
                MessageBox.Show("连接异常\n\n" + ex.Message, "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnTest.Enabled = true;
            }
        }

        /// <summary>
        /// Providers are sorted by key and models by id. Blank ids and case-insensitive repeats are
        /// skipped, and the display text is the trimmed name or the id. When two display names
        /// collide, the later one gets the id in corner brackets: two models named "GPT" with ids a
        /// and b show "GPT" and "GPT 〔b〕".
        /// </summary>
        private void BuildTree()
        {
            treeModels.BeginUpdate(); treeModels.Nodes.Clear(); treeModels.ShowNodeToolTips = true; var providers = currentConfig?.models?.providers; if (providers == null) { treeModels.EndUpdate(); return; }
            foreach (var kvp in providers.OrderBy(p => p.Key))
            {
                string providerId = kvp.Key; ProviderConfig provider = kvp.Value; var node = new TreeNode(providerId) { ForeColor = Color.FromArgb(0, 100, 180) };
                if (string.Equals(providerId, "welravia", StringComparison.OrdinalIgnoreCase))
                    node.ToolTipText = "官方正规渠道，请放心使用";
                var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var usedDisplayNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (provider?.models != null)
                {
                    foreach (var m in provider.models.OrderBy(x => x.id))
                    {
                        string rawId = NormalizeModelId(m.id);
                        if (string.IsNullOrWhiteSpace(rawId)) continue;
                        if (!usedIds.Add(rawId)) continue; // 去重 modelId（大小写不敏感）
                        string full = providerId + "/" + rawId;
                        string display = NormalizeDisplayText(m.name);
                        if (string.IsNullOrWhiteSpace(display)) display = rawId;
                        if (!usedDisplayNames.Add(display)) display = display + " 〔" + rawId + "〕"; // 显示名冲突则加 ID
                        // ModelInfo stores the context window and effective key as of this build,
                        // and AfterSelect reads the context from here; that is why SaveJson
                        // rebuilds the tree after each write.
                        var modelInfo = new ModelInfo { providerId = providerId, modelId = rawId, fullName = full, displayName = display, contextWindow = m.contextWindow, apiKey = !string.IsNullOrEmpty(m.apiKey) ? m.apiKey : provider.apiKey };
                        var child = new TreeNode(display) { Tag = modelInfo, ForeColor = Color.Black };
                        node.Nodes.Add(child);
                    }
                }
                treeModels.Nodes.Add(node);
            }
            treeModels.ExpandAll(); treeModels.EndUpdate();
        }

        /// <summary>
        /// Searches provider roots and their children for an exact ordinal match on the full name,
        /// then expands, selects and refreshes the panel for the first match. Nothing happens for a
        /// null or empty name or when there is no match.
        /// </summary>
        private void SelectAndHighlightModel(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return;
            foreach (TreeNode provider in treeModels.Nodes)
            {
                foreach (TreeNode child in provider.Nodes)
                {
                    var mi = child.Tag as ModelInfo;
                    if (mi != null && mi.fullName == fullName)
                    {
                        treeModels.BeginUpdate();
                        provider.Expand();
                        treeModels.SelectedNode = child;
                        child.EnsureVisible();
                        treeModels.Focus();
                        treeModels.EndUpdate();
                        treeModels_AfterSelect(treeModels, new TreeViewEventArgs(child));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Counts list entries across providers; after de-duplication this equals the number of
        /// distinct model ids.
        /// </summary>
        private int CountModels() { return currentConfig?.models?.providers?.Sum(p => p.Value?.models?.Count ?? 0) ?? 0; }

        /// <summary>
        /// Suggests id plus "_copy". It refuses a blank id or one already present, ignoring case
        /// and surrounding spaces. The limits, reasoning, key, api type and a copy of the
        /// ExtensionData dictionary carry over, so unmapped JSON properties come along too. An
        /// alias is added when the map exists, and nothing is saved until the user saves.
        /// </summary>
        private void DuplicateSelectedModel()
        {
            var mi = treeModels.SelectedNode?.Tag as ModelInfo; if (mi == null) return;
            string newId = mi.modelId + "_copy";
            using (var dlg = new InputDialog("复制模型", "新模型名称(ID)：", newId)) { if (dlg.ShowDialog() != DialogResult.OK) return; newId = NormalizeModelId(dlg.Value); if (string.IsNullOrWhiteSpace(newId)) return; var provider = currentConfig?.models?.providers?.FirstOrDefault(p => p.Key == mi.providerId).Value; if (provider == null) return; provider.models ??= new List<ModelDefinition>(); if (provider.models.Any(x => string.Equals(NormalizeModelId(x.id), newId, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("模型 ID 已存在：" + newId, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; } var src = provider.models.First(x => string.Equals(NormalizeModelId(x.id), NormalizeModelId(mi.modelId), StringComparison.OrdinalIgnoreCase)); var newModel = new ModelDefinition { id = newId, name = newId, contextWindow = src.contextWindow, maxTokens = src.maxTokens, reasoning = src.reasoning, apiKey = src.apiKey, api = src.api }; if (src.ExtensionData != null) { newModel.ExtensionData = new Dictionary<string, JsonElement>(src.ExtensionData); } provider.models.Add(newModel); string fullRef = mi.providerId + "/" + newId; if (currentConfig.agents?.defaults?.models != null && !currentConfig.agents.defaults.models.ContainsKey(fullRef)) { currentConfig.agents.defaults.models[fullRef] = new ModelAlias { alias = newId }; } BuildTree(); SelectAndHighlightModel(fullRef); lblStatus.Text = "已复制模型：" + newId + "（未保存，请点击保存更改）"; }
        }

        /// <summary>
        /// Finds the payment program in up to three places in order and runs it on a worker thread
        /// until it exits. The result is taken only from whether the result file exists in the temp
        /// folder. On success it stores a 365-day authorization locally and uploads it on a worker
        /// thread. It then deletes the result file and saves the config.
        /// </summary>
        private async Task PurchaseAndSaveAsync(string email, string packageType, decimal amount)
        {
            try
            {
                // Both values come from the purchase dialog; an empty email or package stops
                // before any program is started.
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(packageType)) { MessageBox.Show("邮箱或套餐信息无效", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // 支付模块与主程序同级或在OpenClawPayment子目录
                string paymentExePath = Path.Combine(Application.StartupPath, "OpenClawPayment", "OpenClawPayment.exe");
                if (!File.Exists(paymentExePath))
                {
                    paymentExePath = Path.Combine(Application.StartupPath, "OpenClawPayment.exe");
                }
                // 开发环境备用路径
                if (!File.Exists(paymentExePath))
                {
                    paymentExePath = @"C:\0AiCoding\OpenClawPayment\bin\Release\OpenClawPayment.exe";
                }
                if (!File.Exists(paymentExePath)) { MessageBox.Show("找不到支付程序: OpenClawPayment.exe", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // 生成订单号
                string orderNo = "OC_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");

                // 启动支付程序
                await Task.Run(() =>
                {
                    // Invariant culture with F2 gives a dot decimal separator and two decimals, so
                    // 99.5 is always passed as "99.50".
                    string priceFormatted = amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    // Removing quotes and trimming trailing backslashes keeps each value inside
                    // its own quoted argument; a trailing backslash would otherwise escape the
                    // closing quote.
                    string safePackageType = packageType.Replace("\"", "").TrimEnd('\\');
                    string safeEmail = email.Replace("\"", "").TrimEnd('\\');
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = paymentExePath,
                        Arguments = $"\"{priceFormatted}\" \"OpenClaw-{safePackageType}\" \"{orderNo}\" \"{safeEmail}\"",
                        UseShellExecute = true
                    };
                    using (var process = System.Diagnostics.Process.Start(psi))
                    {
                        // WaitForExit blocks the worker thread, not the UI thread, because it runs
                        // inside Task.Run.
                        process.WaitForExit();
                    }
                });

                // 检查支付结果文件是否存在
                string resultFile = Path.Combine(Path.GetTempPath(), "OpenClawPayment_result.txt");
                // The file's contents are not read; its presence alone counts as a completed
                // payment.
                if (!File.Exists(resultFile))
                {
                    MessageBox.Show("支付已取消或未完成。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 支付成功，激活授权
                DateTime expireDate = DateTime.Now.AddDays(365);
                LicenseHelper.SaveAuthorization(email, expireDate);

                // 上传授权到服务器
                lblStatus.Text = "正在上传授权到服务器...";
                // The local authorization already exists at this point, so a failed upload only
                // adds a warning and does not undo it.
                var (uploadSuccess, uploadMessage) = await Task.Run(() => LicenseHelper.UploadLicenseToFtp(email, expireDate));
                if (!uploadSuccess)
                {
                    MessageBox.Show(
                        $"授权已保存到本机，但同步到服务器失败（{uploadMessage}）。\n\n本机授权仍然有效，换机器使用时请联系客服手动同步。",
                        "服务器同步失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // 清理临时文件
                try { File.Delete(resultFile); } catch { }

                // 保存配置
                SaveJson();

                MessageBox.Show($"购买成功！\n\n授权邮箱: {email}\n" +
                    $"有效期至: {expireDate:yyyy-MM-dd}\n\n感谢您的支持！",
                    "WelraVia for OpenClaw", MessageBoxButtons.OK, MessageBoxIcon.Information);

                lblStatus.Text = uploadSuccess
                    ? "购买成功! 希望你有一个美好的体验！"
                    : "购买成功（本机授权有效，服务器同步失败）";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"购买失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SaveAuthorization(string email, DateTime expireDate)
        {
            LicenseHelper.SaveAuthorization(email, expireDate);
        }

        /// <summary>
        /// Opens the page in the default browser through the shell, then also fetches it with the
        /// shared client and discards the text. Request failures and other failures get separate
        /// messages.
        /// </summary>
        private async void btnPurchaseModel_Click(object sender, EventArgs e)
        {
            const string url = "https://www.token-shop.example";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });

                await _purchaseHttpClient.GetStringAsync(url);
            }
            catch (HttpRequestException httpEx)
            {
                MessageBox.Show("请求失败：" + httpEx.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开购买页面：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Every id comparison in the editor goes through this null-safe trim, so " a " and "a"
        /// match; case-insensitivity is added at each comparison site.
        /// </summary>
        private static string NormalizeModelId(string id)
        {
            return (id ?? "").Trim();
        }

        private static string NormalizeDisplayText(string s)
        {
            return (s ?? "").Trim();
        }

        /// <summary>
        /// For each provider it trims ids and drops null entries, blank ids and case-insensitive
        /// repeats, keeping the first occurrence. Blank names are filled with the id, and the list
        /// is replaced. Example: ids "A", " a", "" and "B" keep "A" and "B" and return 2.
        /// </summary>
        private int DeduplicateModelsInConfig()
        {
            if (currentConfig?.models?.providers == null) return 0;

            int removed = 0;
            foreach (var kv in currentConfig.models.providers)
            {
                var provider = kv.Value;
                if (provider?.models == null) continue;

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cleaned = new List<ModelDefinition>();

                foreach (var m in provider.models)
                {
                    string id = NormalizeModelId(m?.id);
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        removed++;
                        continue;
                    }
                    if (seen.Add(id))
                    {
                        // The trimmed id is written back so that later exact comparisons, snapshot
                        // keys and tree tags all use the same string.
                        m.id = id;
                        if (string.IsNullOrWhiteSpace(m.name)) m.name = id;
                        cleaned.Add(m);
                    }
                    else
                    {
                        removed++;
                    }
                }

                provider.models = cleaned;
            }

            return removed;
        }

        /// <summary>
        /// The components container owns the context menu, so disposing it here also releases
        /// ctxTree.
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
        /// Builds the layout: a menu strip, a split container with the model tree and bottom
        /// buttons on the left, and the detail and help groups on the right. It wires the event
        /// handlers and attaches the context menu to the tree. Layout is suspended while properties
        /// are set and resumed at the end. The detail group starts 250 high and AfterSelect resizes
        /// it to 260.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            btnPurchaseModel = new System.Windows.Forms.Button();
            btnPurchase = new System.Windows.Forms.Button();
            menuStrip = new System.Windows.Forms.MenuStrip();
            menuFile = new System.Windows.Forms.ToolStripMenuItem();
            menuSave = new System.Windows.Forms.ToolStripMenuItem();
            menuReload = new System.Windows.Forms.ToolStripMenuItem();
            menuCompare = new System.Windows.Forms.ToolStripMenuItem();
            menuEdit = new System.Windows.Forms.ToolStripMenuItem();
            menuUndo = new System.Windows.Forms.ToolStripMenuItem();
            menuRedo = new System.Windows.Forms.ToolStripMenuItem();
            mainSplit = new System.Windows.Forms.SplitContainer();
            leftPanel = new System.Windows.Forms.Panel();
            grpList = new System.Windows.Forms.GroupBox();
            treeModels = new System.Windows.Forms.TreeView();
            ctxTree = new System.Windows.Forms.ContextMenuStrip(components);
            ctxDuplicate = new System.Windows.Forms.ToolStripMenuItem();
            ctxDelete = new System.Windows.Forms.ToolStripMenuItem();
            ctxAddModel = new System.Windows.Forms.ToolStripMenuItem();
            ctxDeleteProvider = new System.Windows.Forms.ToolStripMenuItem();
            bottomButtonsPanel = new System.Windows.Forms.Panel();
            btnResetDefault = new System.Windows.Forms.Button();
            btnAddProvider = new System.Windows.Forms.Button();
            btnDemo = new System.Windows.Forms.Button();
            rightPanel = new System.Windows.Forms.Panel();
            grpHelp = new System.Windows.Forms.GroupBox();
            lblHelp = new System.Windows.Forms.Label();
            grpDetail = new System.Windows.Forms.GroupBox();
            lblModelIdLbl = new System.Windows.Forms.Label();
            cboModelId = new System.Windows.Forms.ComboBox();
            lblContextLbl = new System.Windows.Forms.Label();
            txtContext = new System.Windows.Forms.TextBox();
            lblMaxTokensLbl = new System.Windows.Forms.Label();
            txtMaxTokens = new System.Windows.Forms.TextBox();
            lblValidationHint = new System.Windows.Forms.Label();
            lblBaseUrlLbl = new System.Windows.Forms.Label();
            txtBaseUrl = new System.Windows.Forms.TextBox();
            lblApiKeyLbl = new System.Windows.Forms.Label();
            cboApiKey = new System.Windows.Forms.ComboBox();
            lblApiTypeLbl = new System.Windows.Forms.Label();
            cboApiType = new System.Windows.Forms.ComboBox();
            btnTest = new System.Windows.Forms.Button();
            btnSave = new System.Windows.Forms.Button();
            lblStatus = new System.Windows.Forms.Label();
            menuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)mainSplit).BeginInit();
            mainSplit.Panel1.SuspendLayout();
            mainSplit.Panel2.SuspendLayout();
            mainSplit.SuspendLayout();
            leftPanel.SuspendLayout();
            grpList.SuspendLayout();
            ctxTree.SuspendLayout();
            bottomButtonsPanel.SuspendLayout();
            rightPanel.SuspendLayout();
            grpHelp.SuspendLayout();
            grpDetail.SuspendLayout();
            SuspendLayout();
            // 
            // btnPurchaseModel
            // 
            btnPurchaseModel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnPurchaseModel.BackColor = Color.FromArgb(255, 128, 0);
            btnPurchaseModel.FlatAppearance.BorderSize = 0;
            btnPurchaseModel.FlatStyle = FlatStyle.Flat;
            btnPurchaseModel.ForeColor = Color.White;
            btnPurchaseModel.Location = new Point(8, 12);
            btnPurchaseModel.Name = "btnPurchaseModel";
            btnPurchaseModel.Size = new Size(76, 26);
            btnPurchaseModel.TabIndex = 3;
            btnPurchaseModel.Text = "购买Token";
            btnPurchaseModel.UseVisualStyleBackColor = false;
            btnPurchaseModel.Click += btnPurchaseModel_Click;
            // 
            // menuStrip
            // 
            menuStrip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            menuStrip.BackColor = Color.FromArgb(240, 240, 240);
            menuStrip.Dock = DockStyle.None;
            menuStrip.ForeColor = Color.Black;
            menuStrip.Items.AddRange(new ToolStripItem[] { menuFile, menuEdit });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(96, 25);
            menuStrip.TabIndex = 3;
            // 
            // menuFile
            // 
            menuFile.DropDownItems.AddRange(new ToolStripItem[] { menuSave, menuReload, menuCompare });
            menuFile.ForeColor = Color.Black;
            menuFile.Name = "menuFile";
            menuFile.Size = new Size(44, 21);
            menuFile.Text = "文件";
            // 
            // menuSave
            // 
            menuSave.Name = "menuSave";
            menuSave.Size = new Size(148, 22);
            menuSave.Text = "保存 (Ctrl+S)";
            menuSave.Click += menuSave_Click;
            // 
            // menuReload
            // 
            menuReload.Name = "menuReload";
            menuReload.Size = new Size(148, 22);
            menuReload.Text = "重新加载";
            menuReload.Click += menuReload_Click;
            // 
            // menuCompare
            // 
            menuCompare.Name = "menuCompare";
            menuCompare.Size = new Size(148, 22);
            menuCompare.Text = "与磁盘文件对比";
            menuCompare.Click += menuCompare_Click;
            // 
            // menuEdit
            // 
            menuEdit.DropDownItems.AddRange(new ToolStripItem[] { menuUndo, menuRedo });
            menuEdit.ForeColor = Color.Black;
            menuEdit.Name = "menuEdit";
            menuEdit.Size = new Size(44, 21);
            menuEdit.Text = "编辑";
            // 
            // menuUndo
            // 
            menuUndo.Name = "menuUndo";
            menuUndo.Size = new Size(148, 22);
            menuUndo.Text = "撤销 (Ctrl+Z)";
            menuUndo.Click += menuUndo_Click;
            // 
            // menuRedo
            // 
            menuRedo.Name = "menuRedo";
            menuRedo.Size = new Size(148, 22);
            menuRedo.Text = "重做 (Ctrl+Y)";
            menuRedo.Click += menuRedo_Click;
            // 
            // mainSplit
            // 
            mainSplit.BackColor = Color.White;
            mainSplit.Dock = DockStyle.Fill;
            mainSplit.FixedPanel = FixedPanel.Panel1;
            mainSplit.Location = new Point(0, 0);
            mainSplit.Name = "mainSplit";
            // 
            // mainSplit.Panel1
            // 
            mainSplit.Panel1.Controls.Add(leftPanel);
            // 
            // mainSplit.Panel2
            // 
            mainSplit.Panel2.Controls.Add(rightPanel);
            mainSplit.Size = new Size(900, 672);
            mainSplit.SplitterDistance = 400;
            mainSplit.TabIndex = 1;
            // 
            // leftPanel
            // 
            leftPanel.BackColor = Color.White;
            leftPanel.Controls.Add(grpList);
            leftPanel.Controls.Add(bottomButtonsPanel);
            leftPanel.Dock = DockStyle.Fill;
            leftPanel.Location = new Point(0, 0);
            leftPanel.Name = "leftPanel";
            leftPanel.Size = new Size(400, 672);
            leftPanel.TabIndex = 0;
            // 
            // grpList
            // 
            grpList.BackColor = Color.White;
            grpList.Controls.Add(treeModels);
            grpList.Dock = DockStyle.Fill;
            grpList.ForeColor = Color.Black;
            grpList.Location = new Point(0, 0);
            grpList.Name = "grpList";
            grpList.Padding = new Padding(8);
            grpList.Size = new Size(400, 622);
            grpList.TabIndex = 0;
            grpList.TabStop = false;
            grpList.Text = "模型列表";
            // 
            // treeModels
            // 
            treeModels.BackColor = Color.White;
            treeModels.BorderStyle = BorderStyle.FixedSingle;
            treeModels.ContextMenuStrip = ctxTree;
            treeModels.Dock = DockStyle.Fill;
            treeModels.Font = new Font("Consolas", 10F);
            treeModels.ForeColor = Color.Black;
            treeModels.FullRowSelect = true;
            treeModels.HideSelection = false;
            treeModels.ItemHeight = 24;
            treeModels.Location = new Point(8, 24);
            treeModels.Name = "treeModels";
            treeModels.Size = new Size(384, 590);
            treeModels.TabIndex = 0;
            treeModels.AfterSelect += treeModels_AfterSelect;
            treeModels.MouseDown += treeModels_MouseDown;
            treeModels.NodeMouseDoubleClick += treeModels_NodeMouseDoubleClick;
            // 
            // ctxTree
            // 
            ctxTree.Items.AddRange(new ToolStripItem[] { ctxDuplicate, ctxDelete, ctxAddModel, ctxDeleteProvider });
            ctxTree.Name = "ctxTree";
            ctxTree.Size = new Size(149, 92);
            ctxTree.Opening += ctxTree_Opening;
            // 
            // ctxDuplicate
            // 
            ctxDuplicate.Name = "ctxDuplicate";
            ctxDuplicate.Size = new Size(148, 22);
            ctxDuplicate.Text = "复制出新模型";
            ctxDuplicate.Click += ctxDuplicate_Click;
            // 
            // ctxDelete
            // 
            ctxDelete.Name = "ctxDelete";
            ctxDelete.Size = new Size(148, 22);
            ctxDelete.Text = "删除该模型";
            ctxDelete.Click += ctxDelete_Click;
            // 
            // ctxAddModel
            // 
            ctxAddModel.Name = "ctxAddModel";
            ctxAddModel.Size = new Size(148, 22);
            ctxAddModel.Text = "添加新模型";
            ctxAddModel.Click += ctxAddModel_Click;
            // 
            // ctxDeleteProvider
            // 
            ctxDeleteProvider.Name = "ctxDeleteProvider";
            ctxDeleteProvider.Size = new Size(148, 22);
            ctxDeleteProvider.Text = "删除该供应商";
            ctxDeleteProvider.Click += ctxDeleteProvider_Click;
            // 
            // bottomButtonsPanel
            // 
            bottomButtonsPanel.BackColor = Color.White;
            bottomButtonsPanel.Controls.Add(btnPurchaseModel);
            bottomButtonsPanel.Controls.Add(btnAddProvider);
            bottomButtonsPanel.Controls.Add(btnResetDefault);
            bottomButtonsPanel.Controls.Add(btnDemo);
            bottomButtonsPanel.Dock = DockStyle.Bottom;
            bottomButtonsPanel.Location = new Point(0, 622);
            bottomButtonsPanel.Name = "bottomButtonsPanel";
            bottomButtonsPanel.Size = new Size(400, 50);
            bottomButtonsPanel.TabIndex = 1;
            // 
            // btnResetDefault
            // 
            btnResetDefault.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnResetDefault.BackColor = Color.FromArgb(192, 192, 255);
            btnResetDefault.FlatAppearance.BorderSize = 0;
            btnResetDefault.FlatStyle = FlatStyle.Flat;
            btnResetDefault.ForeColor = Color.White;
            btnResetDefault.Location = new Point(196, 12);
            btnResetDefault.Name = "btnResetDefault";
            btnResetDefault.Size = new Size(100, 26);
            btnResetDefault.TabIndex = 0;
            btnResetDefault.Text = "恢复原始设置";
            btnResetDefault.UseVisualStyleBackColor = false;
            btnResetDefault.Click += btnResetDefault_Click;
            // 
            // btnAddProvider
            // 
            btnAddProvider.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAddProvider.BackColor = Color.FromArgb(0, 122, 204);
            btnAddProvider.FlatAppearance.BorderSize = 0;
            btnAddProvider.FlatStyle = FlatStyle.Flat;
            btnAddProvider.ForeColor = Color.White;
            btnAddProvider.Location = new Point(90, 12);
            btnAddProvider.Name = "btnAddProvider";
            btnAddProvider.Size = new Size(100, 26);
            btnAddProvider.TabIndex = 1;
            btnAddProvider.Text = "增加供应商";
            btnAddProvider.UseVisualStyleBackColor = false;
            btnAddProvider.Click += btnAddProvider_Click;
            // 
            // btnDemo
            // 
            btnDemo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnDemo.BackColor = Color.ForestGreen;
            btnDemo.FlatAppearance.BorderSize = 0;
            btnDemo.FlatStyle = FlatStyle.Flat;
            btnDemo.ForeColor = Color.White;
            btnDemo.Location = new Point(302, 12);
            btnDemo.Name = "btnDemo";
            btnDemo.Size = new Size(90, 26);
            btnDemo.TabIndex = 2;
            btnDemo.Text = "内置供应商";
            btnDemo.UseVisualStyleBackColor = false;
            btnDemo.Click += btnDemo_Click;
            // 
            // rightPanel
            // 
            rightPanel.BackColor = Color.White;
            rightPanel.Controls.Add(grpHelp);
            rightPanel.Controls.Add(grpDetail);
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Location = new Point(0, 0);
            rightPanel.Name = "rightPanel";
            rightPanel.Padding = new Padding(5);
            rightPanel.Size = new Size(496, 672);
            rightPanel.TabIndex = 0;
            // 
            // grpHelp
            // 
            grpHelp.BackColor = Color.White;
            grpHelp.Controls.Add(btnPurchase);
            grpHelp.Controls.Add(lblHelp);
            grpHelp.Dock = DockStyle.Fill;
            grpHelp.ForeColor = Color.Black;
            grpHelp.Location = new Point(5, 255);
            grpHelp.Name = "grpHelp";
            grpHelp.Padding = new Padding(10);
            grpHelp.Size = new Size(486, 412);
            grpHelp.TabIndex = 0;
            grpHelp.TabStop = false;
            grpHelp.Text = "快捷操作";
            // 
            // btnPurchase
            // 
            btnPurchase.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnPurchase.BackColor = Color.FromArgb(2, 159, 230);
            btnPurchase.FlatAppearance.BorderSize = 0;
            btnPurchase.FlatStyle = FlatStyle.Flat;
            btnPurchase.ForeColor = Color.White;
            btnPurchase.Location = new Point(366, 366);
            btnPurchase.Name = "btnPurchase";
            btnPurchase.Size = new Size(100, 30);
            btnPurchase.TabIndex = 1;
            btnPurchase.Text = "VIP年套餐";
            btnPurchase.UseVisualStyleBackColor = false;
            btnPurchase.Click += btnPurchase_Click;
            // 
            // lblHelp
            // 
            lblHelp.Dock = DockStyle.Fill;
            lblHelp.ForeColor = Color.FromArgb(80, 80, 80);
            lblHelp.Location = new Point(10, 26);
            lblHelp.Name = "lblHelp";
            lblHelp.Padding = new Padding(15);
            lblHelp.Size = new Size(466, 376);
            lblHelp.TabIndex = 0;
            lblHelp.Text = "· 在【模型列表】中，双击【模型名】 →即复制 【/model 命令】到剪贴板★★★\r\n· 右键模型 → 复制/删除模型★★\r\n· 右键供应商 → 添加新模型/删除供应商\r\n· 保存更改 / Ctrl+S → 写回 JSON 文件\r\n· 恢复原始设置 → 仅恢复默认模型显示\r\n· Ctrl+Z / Ctrl+Y → 撤销/重做";
            // 
            // grpDetail
            // 
            grpDetail.BackColor = Color.White;
            grpDetail.Controls.Add(lblModelIdLbl);
            grpDetail.Controls.Add(cboModelId);
            grpDetail.Controls.Add(lblContextLbl);
            grpDetail.Controls.Add(txtContext);
            grpDetail.Controls.Add(lblMaxTokensLbl);
            grpDetail.Controls.Add(txtMaxTokens);
            grpDetail.Controls.Add(lblValidationHint);
            grpDetail.Controls.Add(lblBaseUrlLbl);
            grpDetail.Controls.Add(txtBaseUrl);
            grpDetail.Controls.Add(lblApiKeyLbl);
            grpDetail.Controls.Add(cboApiKey);
            grpDetail.Controls.Add(lblApiTypeLbl);
            grpDetail.Controls.Add(cboApiType);
            grpDetail.Controls.Add(btnTest);
            grpDetail.Controls.Add(btnSave);
            grpDetail.Dock = DockStyle.Top;
            grpDetail.ForeColor = Color.Black;
            grpDetail.Location = new Point(5, 5);
            grpDetail.Name = "grpDetail";
            grpDetail.Size = new Size(486, 250);
            grpDetail.TabIndex = 1;
            grpDetail.TabStop = false;
            grpDetail.Text = "详情";
            // 
            // lblModelIdLbl
            // 
            lblModelIdLbl.ForeColor = Color.Black;
            lblModelIdLbl.Location = new Point(15, 26);
            lblModelIdLbl.Name = "lblModelIdLbl";
            lblModelIdLbl.Size = new Size(70, 23);
            lblModelIdLbl.TabIndex = 0;
            lblModelIdLbl.Text = "模型名称:";
            // 
            // cboModelId
            // 
            cboModelId.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cboModelId.BackColor = Color.White;
            cboModelId.ForeColor = Color.Black;
            cboModelId.Location = new Point(90, 26);
            cboModelId.Name = "cboModelId";
            cboModelId.Size = new Size(390, 25);
            cboModelId.TabIndex = 1;
            // 
            // lblContextLbl
            // 
            lblContextLbl.ForeColor = Color.Black;
            lblContextLbl.Location = new Point(15, 55);
            lblContextLbl.Name = "lblContextLbl";
            lblContextLbl.Size = new Size(70, 23);
            lblContextLbl.TabIndex = 2;
            lblContextLbl.Text = "上下文:";
            // 
            // txtContext
            // 
            txtContext.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtContext.BackColor = Color.White;
            txtContext.BorderStyle = BorderStyle.FixedSingle;
            txtContext.ForeColor = Color.Black;
            txtContext.Location = new Point(90, 55);
            txtContext.Name = "txtContext";
            txtContext.Size = new Size(390, 23);
            txtContext.TabIndex = 3;
            // 
            // lblMaxTokensLbl
            // 
            lblMaxTokensLbl.ForeColor = Color.Black;
            lblMaxTokensLbl.Location = new Point(15, 84);
            lblMaxTokensLbl.Name = "lblMaxTokensLbl";
            lblMaxTokensLbl.Size = new Size(70, 23);
            lblMaxTokensLbl.TabIndex = 12;
            lblMaxTokensLbl.Text = "输出上限:";
            // 
            // txtMaxTokens
            // 
            txtMaxTokens.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtMaxTokens.BackColor = Color.White;
            txtMaxTokens.BorderStyle = BorderStyle.FixedSingle;
            txtMaxTokens.ForeColor = Color.Black;
            txtMaxTokens.Location = new Point(90, 84);
            txtMaxTokens.Name = "txtMaxTokens";
            txtMaxTokens.Size = new Size(390, 23);
            txtMaxTokens.TabIndex = 13;
            // 
            // lblValidationHint
            // 
            lblValidationHint.ForeColor = Color.FromArgb(200, 0, 0);
            lblValidationHint.Location = new Point(90, 110);
            lblValidationHint.Name = "lblValidationHint";
            lblValidationHint.Size = new Size(390, 20);
            lblValidationHint.TabIndex = 14;
            // 
            // lblBaseUrlLbl
            // 
            lblBaseUrlLbl.ForeColor = Color.Black;
            lblBaseUrlLbl.Location = new Point(15, 135);
            lblBaseUrlLbl.Name = "lblBaseUrlLbl";
            lblBaseUrlLbl.Size = new Size(70, 23);
            lblBaseUrlLbl.TabIndex = 4;
            lblBaseUrlLbl.Text = "Base URL:";
            // 
            // txtBaseUrl
            // 
            txtBaseUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtBaseUrl.BackColor = Color.White;
            txtBaseUrl.BorderStyle = BorderStyle.FixedSingle;
            txtBaseUrl.ForeColor = Color.Black;
            txtBaseUrl.Location = new Point(90, 135);
            txtBaseUrl.Name = "txtBaseUrl";
            txtBaseUrl.Size = new Size(390, 23);
            txtBaseUrl.TabIndex = 5;
            // 
            // lblApiKeyLbl
            // 
            lblApiKeyLbl.ForeColor = Color.Black;
            lblApiKeyLbl.Location = new Point(15, 164);
            lblApiKeyLbl.Name = "lblApiKeyLbl";
            lblApiKeyLbl.Size = new Size(70, 23);
            lblApiKeyLbl.TabIndex = 6;
            lblApiKeyLbl.Text = "API Key:";
            // 
            // cboApiKey
            // 
            cboApiKey.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cboApiKey.BackColor = Color.White;
            cboApiKey.ForeColor = Color.Black;
            cboApiKey.Location = new Point(90, 164);
            cboApiKey.Name = "cboApiKey";
            cboApiKey.Size = new Size(390, 25);
            cboApiKey.TabIndex = 7;
            // 
            // lblApiTypeLbl
            // 
            lblApiTypeLbl.ForeColor = Color.Black;
            lblApiTypeLbl.Location = new Point(15, 193);
            lblApiTypeLbl.Name = "lblApiTypeLbl";
            lblApiTypeLbl.Size = new Size(70, 23);
            lblApiTypeLbl.TabIndex = 8;
            lblApiTypeLbl.Text = "API 类型:";
            // 
            // cboApiType
            // 
            cboApiType.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cboApiType.BackColor = Color.White;
            cboApiType.ForeColor = Color.Black;
            cboApiType.Items.AddRange(new object[] { "openai-completions", "anthropic", "google-gemini", "openai-embeddings" });
            cboApiType.Location = new Point(90, 193);
            cboApiType.Name = "cboApiType";
            cboApiType.Size = new Size(390, 25);
            cboApiType.TabIndex = 9;
            cboApiType.Text = "openai-completions";
            // 
            // btnTest
            // 
            btnTest.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnTest.BackColor = Color.FromArgb(0, 122, 204);
            btnTest.FlatAppearance.BorderSize = 0;
            btnTest.FlatStyle = FlatStyle.Flat;
            btnTest.ForeColor = Color.White;
            btnTest.Location = new Point(423, 225);
            btnTest.Name = "btnTest";
            btnTest.Size = new Size(59, 26);
            btnTest.TabIndex = 10;
            btnTest.Text = "检测";
            btnTest.UseVisualStyleBackColor = false;
            btnTest.Click += btnTest_Click;
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSave.BackColor = Color.FromArgb(0, 153, 76);
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.ForeColor = Color.White;
            btnSave.Location = new Point(317, 225);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(100, 26);
            btnSave.TabIndex = 11;
            btnSave.Text = "保存更改";
            btnSave.UseVisualStyleBackColor = false;
            btnSave.Click += btnSave_Click;
            // 
            // lblStatus
            // 
            lblStatus.BackColor = Color.FromArgb(230, 230, 230);
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.ForeColor = Color.Black;
            lblStatus.Location = new Point(0, 672);
            lblStatus.Name = "lblStatus";
            lblStatus.Padding = new Padding(15, 0, 0, 0);
            lblStatus.Size = new Size(900, 28);
            lblStatus.TabIndex = 2;
            lblStatus.Text = "就绪";
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ModelEditorControl
            // 
            BackColor = Color.White;
            Controls.Add(menuStrip);
            Controls.Add(mainSplit);
            Controls.Add(lblStatus);
            Font = new Font("Microsoft YaHei UI", 9F);
            ForeColor = Color.Black;
            Name = "ModelEditorControl";
            Size = new Size(900, 700);
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            mainSplit.Panel1.ResumeLayout(false);
            mainSplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)mainSplit).EndInit();
            mainSplit.ResumeLayout(false);
            leftPanel.ResumeLayout(false);
            grpList.ResumeLayout(false);
            ctxTree.ResumeLayout(false);
            bottomButtonsPanel.ResumeLayout(false);
            rightPanel.ResumeLayout(false);
            grpHelp.ResumeLayout(false);
            grpDetail.ResumeLayout(false);
            grpDetail.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

    }
}
