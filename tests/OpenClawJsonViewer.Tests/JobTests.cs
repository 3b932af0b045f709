using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace OpenClawJsonViewer.Tests;

/// <summary>Marks the main window, so that J5 can see it was loaded from Plugins.</summary>
public class MarkerPlugin : IPlugin
{
    public string Name => "marker";
    public void Initialize(MainForm host) => host.Tag = Name;
}

/// <summary>One test for each job of the program, J1 to J18, started from its own controls.</summary>
public class JobTests
{
    private static string[] Names(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();

    [Fact]
    public void J1_start_opens_a_folder_or_a_file_and_leaves_a_missing_path_in_the_box()
    {
        using var ed = new Editor();
        Assert.Equal("模型管理IDE", ed.Main.Text);
        Assert.Equal(ed.FilePath, ed.Tabs.SelectedTab.ToolTipText);

        using var byFile = new MainForm(ed.FilePath);
        Assert.Equal(ed.FilePath, Ui.Field<TabControl>(byFile, "tabControl").SelectedTab.ToolTipText);

        string missing = Path.Combine(ed.Dir, "none.json");
        using var none = new MainForm(missing);
        Assert.Equal(0, Ui.Field<TabControl>(none, "tabControl").TabCount);
        Assert.Equal(missing, Ui.Field<ComboBox>(none, "txtJsonPath").Text);
    }

    [Fact]
    public void J2_paths_open_in_tabs_and_the_cross_closes_one()
    {
        using var ed = new Editor();
        string second = Path.Combine(ed.Dir, "second.json");
        File.WriteAllText(second, Editor.Sample);
        var box = Ui.Field<ComboBox>(ed.Main, "txtJsonPath");
        box.Items.Insert(0, second);

        box.SelectedIndex = box.Items.IndexOf(second);
        Assert.Equal(2, ed.Tabs.TabCount);
        Assert.Equal(second, ed.Tabs.SelectedTab.ToolTipText);

        box.SelectedIndex = box.Items.IndexOf(ed.FilePath);
        Assert.Equal(2, ed.Tabs.TabCount);
        Assert.Equal(0, ed.Tabs.SelectedIndex);

        ed.Tabs.SelectedIndex = 1;
        Assert.Equal(second, box.Text);

        var tab = ed.Tabs.GetTabRect(1);
        Ui.Call(ed.Main, "TabControl_MouseDown", ed.Tabs, new MouseEventArgs(MouseButtons.Left, 1, tab.Right - 5, tab.Top + 5, 0));
        Assert.Equal(1, ed.Tabs.TabCount);
        Assert.Equal(ed.FilePath, ed.Tabs.TabPages[0].ToolTipText);
    }

    [Fact]
    public void J3_history_keeps_the_current_path_first_without_duplicates_and_at_most_20()
    {
        using var ed = new Editor();
        var box = Ui.Field<ComboBox>(ed.Main, "txtJsonPath");
        for (int i = 0; i < 25; i++) box.Items.Add("/tmp/h" + i + ".json");
        box.Items.Add(ed.FilePath);
        ed.Main.Close();

        var saved = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Editor.History));
        Assert.Equal(ed.FilePath, saved[0]);
        Assert.Equal(20, saved.Count);
        Assert.Equal(saved.Count, saved.Distinct().Count());

        using var next = new MainForm();
        Assert.Equal(ed.FilePath, Ui.Field<ComboBox>(next, "txtJsonPath").Text);
        Assert.Equal(ed.FilePath, Ui.Field<TabControl>(next, "tabControl").SelectedTab.ToolTipText);
    }

    [Fact]
    public void J4_backup_copies_the_file_into_the_backups_folder()
    {
        using var ed = new Editor();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".openclaw", "backups");
        var before = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];

        var seen = Ui.Dialogs(() => Ui.Click(ed.Main, "BtnBackup_Click"));
        string made = Directory.GetFiles(dir).Except(before).Single();
        try
        {
            Assert.Matches(@"openclaw_\d{4}-\d{2}-\d{2}_\d{6}\.json\.bak$", made);
            Assert.Equal(Editor.Sample, File.ReadAllText(made));
            Assert.StartsWith("备份成功|", seen.Single());
        }
        finally { File.Delete(made); }

        Ui.Field<ComboBox>(ed.Main, "txtJsonPath").Text = Path.Combine(ed.Dir, "none.json");
        seen = Ui.Dialogs(() => Ui.Click(ed.Main, "BtnBackup_Click"));
        Assert.Contains("请先选择一个有效的配置文件", seen.Single());
    }

    [Fact]
    public void J5_plugins_beside_the_exe_are_initialized_and_a_bad_dll_is_skipped()
    {
        Ui.Init();
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "broken.dll"), "not an assembly");
            File.Copy(typeof(MarkerPlugin).Assembly.Location, Path.Combine(dir, "marker.dll"));
            using var form = new MainForm(Path.Combine(dir, "none.json"));
            Assert.Equal("marker", form.Tag);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void J6_load_sorts_providers_drops_duplicates_and_reload_reads_the_file_again()
    {
        using var ed = new Editor();
        Assert.Equal(new[] { "deepseek", "ollama", "welravia" }, Names(ed.Tree.Nodes));
        Assert.Equal(new[] { "deepseek-chat", "deepseek-coder" }, Names(ed.Tree.Nodes[0].Nodes));
        Assert.Contains("已加载 5 个模型（清理重复 2 项）", ed.Status);

        Assert.Same(ed.F<MenuStrip>("menuStrip"), ed.Control.GetChildAtPoint(new System.Drawing.Point(10, 10)));
        File.WriteAllText(ed.FilePath, @"{ ""models"": { ""providers"": { ""zeta"": { ""models"": [ { ""id"": ""m"" } ] }, ""alpha"": {} } } }");
        ed.Click("menuReload_Click");
        Assert.Equal(new[] { "alpha", "zeta" }, Names(ed.Tree.Nodes));
        Assert.Equal("已加载 1 个模型 · " + ed.FilePath, ed.Status);
    }

    [Fact]
    public void J7_details_show_limits_hint_and_the_key_rules_of_each_provider()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-chat");
        var ids = ed.F<ComboBox>("cboModelId");
        Assert.Contains("deepseek-reasoner", ids.Items.Cast<string>());
        Assert.Equal("手动输入", ids.Items[ids.Items.Count - 1]);
        Assert.Equal("100,000", ed.F<TextBox>("txtContext").Text);
        Assert.Equal("上下文官方: 64,000，当前: 100,000", ed.F<Label>("lblValidationHint").Text);
        Assert.True(ed.F<TextBox>("txtBaseUrl").ReadOnly);
        Assert.Equal("sk-one", ed.F<ComboBox>("cboApiKey").Text);
        Assert.Equal("openai-completions", ed.F<ComboBox>("cboApiType").Text);

        ed.Select("deepseek/deepseek-coder");
        Assert.Equal("64,000", ed.F<TextBox>("txtContext").Text);
        Assert.Equal("8,192", ed.F<TextBox>("txtMaxTokens").Text);

        ed.Select("welravia/mystery");
        Assert.Equal("8,192", ed.F<TextBox>("txtContext").Text);
        Assert.Equal("4,096", ed.F<TextBox>("txtMaxTokens").Text);
        Assert.Equal("wk-shared", ed.F<ComboBox>("cboApiKey").Text);
        Assert.False(ed.F<ComboBox>("cboApiKey").Enabled);

        ed.Select("ollama/qwen2.5:7b");
        Assert.Equal("Any", ed.F<ComboBox>("cboApiKey").Text);
        Assert.False(ed.F<ComboBox>("cboApiKey").Enabled);

        ed.Select("deepseek");
        Assert.Equal("供应商详情: deepseek", ed.F<GroupBox>("grpDetail").Text);
        Assert.False(ed.F<TextBox>("txtBaseUrl").ReadOnly);
        Assert.True(ed.F<ComboBox>("cboApiKey").Enabled);
        Assert.True(ed.F<ComboBox>("cboApiType").Enabled);
    }

    [Fact]
    public void J8_a_registry_id_fills_its_limits_and_leaving_max_tokens_checks_them()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-chat");
        ed.F<ComboBox>("cboModelId").SelectedItem = "deepseek-reasoner";
        Assert.Equal("64,000", ed.F<TextBox>("txtContext").Text);
        Assert.Equal("8,192", ed.F<TextBox>("txtMaxTokens").Text);

        var hint = ed.F<Label>("lblValidationHint");
        ed.F<TextBox>("txtMaxTokens").Text = "70000";
        Ui.Call(ed.Control, "txtMaxTokens_Leave", null, EventArgs.Empty);
        Assert.Equal("❌ 输出上限 (70,000) 不能超过上下文窗口 (64,000)", hint.Text);
        Assert.Equal(System.Drawing.Color.FromArgb(200, 0, 0), hint.ForeColor);

        ed.F<TextBox>("txtContext").Text = "20,000,000";
        ed.F<TextBox>("txtMaxTokens").Text = "2,000,000";
        Ui.Call(ed.Control, "txtMaxTokens_Leave", null, EventArgs.Empty);
        Assert.StartsWith("⚠️ 上下文窗口值异常大", hint.Text);
        Assert.Equal(System.Drawing.Color.FromArgb(180, 100, 0), hint.ForeColor);
    }

    [Fact]
    public void J9_save_writes_the_edits_by_the_rules_and_keeps_the_rest_of_the_file()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-chat");
        ed.F<ComboBox>("cboModelId").Text = "deepseek-reasoner";
        ed.F<TextBox>("txtContext").Text = "50,000";
        ed.F<TextBox>("txtMaxTokens").Text = "4000";
        ed.F<ComboBox>("cboApiKey").Text = "sk-two";
        ed.F<ComboBox>("cboApiType").Text = "openai-completions";

        Assert.Empty(Ui.Dialogs(() => ed.Click("btnSave_Click")));

        Assert.Equal("配置已保存！", ed.Status);
        Assert.Single(Directory.GetFiles(ed.Dir, "openclaw.json.bak.*"));
        var model = ed.Provider("deepseek")["models"][0];
        Assert.Equal("deepseek-reasoner", (string)model["id"]);
        Assert.Equal(50000, (int)model["contextWindow"]);
        Assert.Equal(4000, (int)model["maxTokens"]);
        Assert.Equal("sk-two", (string)model["apiKey"]);
        Assert.Null(model["api"]);
        Assert.True((bool)model["reasoning"]);
        Assert.Equal("text", (string)model["input"][0]);
        Assert.Null(ed.Aliases["deepseek/deepseek-chat"]);
        Assert.Equal("deepseek-reasoner", (string)ed.Aliases["deepseek/deepseek-reasoner"]["alias"]);
        Assert.NotNull(ed.Aliases["ollama/qwen2.5:7b"]);
        Assert.Null(ed.Provider("welravia")["models"][0]["apiKey"]);
        Assert.Equal("/tmp/ws", (string)ed.Disk["agents"]["defaults"]["workspace"]);
        Assert.Equal(18789, (int)ed.Disk["gateway"]["port"]);
        Assert.Equal("2026.1.1", (string)ed.Disk["meta"]["lastTouchedVersion"]);
    }

    [Fact]
    public void J10_undo_brings_back_the_file_before_the_save_and_redo_reapplies_it()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-chat");
        ed.F<TextBox>("txtContext").Text = "64000";
        Ui.Key(ed.F<TextBox>("txtContext"), Keys.Control | Keys.S);
        string saved = File.ReadAllText(ed.FilePath);
        Assert.Equal(64000, (int)ed.Provider("deepseek")["models"][0]["contextWindow"]);

        Ui.Key(ed.Tree, Keys.Control | Keys.Z);
        Assert.Equal(Editor.Sample, File.ReadAllText(ed.FilePath));
        Assert.Equal("已撤销", ed.Status);

        Ui.Key(ed.Tree, Keys.Control | Keys.Y);
        Assert.Equal(saved, File.ReadAllText(ed.FilePath));

        ed.Click("menuUndo_Click");
        Assert.Equal(Editor.Sample, File.ReadAllText(ed.FilePath));
        ed.Click("menuRedo_Click");
        Assert.Equal(saved, File.ReadAllText(ed.FilePath));

        ed.Click("menuUndo_Click");
        Assert.Equal("100,000", ed.F<TextBox>("txtContext").Text);
        Ui.Key(ed.Tree, Keys.Control | Keys.S);
        Assert.Equal(100000, (int)ed.Provider("deepseek")["models"][0]["contextWindow"]);
    }

    [Fact]
    public void J11_double_click_copies_the_model_command_and_warns_once_the_model_changed()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-chat");
        var args = new TreeNodeMouseClickEventArgs(ed.Tree.SelectedNode, MouseButtons.Left, 2, 5, 5);
        Ui.Call(ed.Control, "treeModels_NodeMouseDoubleClick", ed.Tree, args);
        Assert.Equal("/model deepseek/deepseek-chat", Clipboard.GetText());
        string toast() => ed.F<Form>("_toastForm").Controls[0].Text;
        Assert.Equal("✔ 已复制：/model deepseek/deepseek-chat\n可按 Ctrl+V 粘贴使用", toast());

        ed.F<TextBox>("txtContext").Text = "64000";
        ed.Click("menuSave_Click");
        Ui.Call(ed.Control, "treeModels_NodeMouseDoubleClick", ed.Tree, new TreeNodeMouseClickEventArgs(ed.Tree.SelectedNode, MouseButtons.Left, 2, 5, 5));
        Assert.EndsWith("⚠️ 此模型已修改，需重启 OpenClaw 网关生效", toast());
    }

    [Fact]
    public void J12_duplicate_keeps_limits_key_and_extra_fields_and_refuses_an_existing_id()
    {
        using var ed = new Editor();
        ed.Select("welravia/glm-5");
        Ui.Dialogs(() => ed.Click("ctxDuplicate_Click"));
        ed.Select("deepseek/deepseek-chat");
        string offered = null;
        Ui.Dialogs(() => ed.Click("ctxDuplicate_Click"), f => { offered = Ui.Combo(f).Text; Ui.Ok(f); });
        Assert.Equal("deepseek-chat_copy", offered);

        var config = ed.F<OpenClawConfig>("currentConfig");
        var copy = config.models.providers["deepseek"].models.Single(m => m.id == "deepseek-chat_copy");
        Assert.Equal(100000, copy.contextWindow);
        Assert.Equal(8192, copy.maxTokens);
        Assert.Equal("text", copy.ExtensionData["input"][0].GetString());
        Assert.Equal("deepseek-chat_copy", config.agents.defaults.models["deepseek/deepseek-chat_copy"].alias);
        Assert.Equal("wk-own", config.models.providers["welravia"].models.Single(m => m.id == "glm-5_copy").apiKey);
        Assert.Equal("deepseek-chat_copy", ((ModelInfo)ed.Tree.SelectedNode.Tag).modelId);
        Assert.Equal(Editor.Sample, File.ReadAllText(ed.FilePath));

        ed.Select("deepseek/deepseek-chat");
        var seen = Ui.Dialogs(() => ed.Click("ctxDuplicate_Click"), f => { Ui.Combo(f).Text = "DeepSeek-Coder"; Ui.Ok(f); });
        Assert.Equal("提示|模型 ID 已存在：DeepSeek-Coder", seen[1]);
    }

    [Fact]
    public void J13_delete_removes_a_model_or_a_provider_with_its_aliases_and_saves()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-coder");
        ed.RightClick("deepseek/deepseek-chat");
        var seen = Ui.Dialogs(() => ed.Click("ctxDelete_Click"));
        Assert.Equal("确认删除|确定删除模型 deepseek/deepseek-chat？", seen.Single());
        Assert.Equal(new[] { "deepseek-coder" }, ed.Provider("deepseek")["models"].AsArray().Select(m => (string)m["id"]));
        Assert.Null(ed.Aliases["deepseek/deepseek-chat"]);

        ed.Select("deepseek/deepseek-coder");
        ed.RightClick("welravia");
        Ui.Call(ed.Control, "ctxTree_Opening", null, new System.ComponentModel.CancelEventArgs());
        Assert.False(ed.F<ToolStripMenuItem>("ctxDelete").Available);
        Assert.True(ed.F<ToolStripMenuItem>("ctxDeleteProvider").Available);
        Ui.Dialogs(() => ed.Click("ctxDeleteProvider_Click"));
        Assert.Null(ed.Provider("welravia"));
        Assert.DoesNotContain(ed.Aliases.AsObject(), a => a.Key.StartsWith("welravia/"));
        Assert.Equal(new[] { "deepseek", "ollama" }, Names(ed.Tree.Nodes));
    }

    [Fact]
    public void J14_add_model_offers_the_registry_ids_and_takes_their_limits()
    {
        using var ed = new Editor();
        ed.Select("deepseek");
        string[] offered = null;
        Ui.Dialogs(() => ed.Click("ctxAddModel_Click"), f => { offered = Ui.Combo(f).Items.Cast<string>().ToArray(); Ui.Combo(f).Text = "deepseek-reasoner"; Ui.Ok(f); });
        Assert.Equal(ModelRegistry.GetModelIds("deepseek"), offered);

        ed.Select("deepseek");
        Ui.Dialogs(() => ed.Click("ctxAddModel_Click"), f => { Ui.Combo(f).Text = "brand-new"; Ui.Ok(f); });
        var models = ed.F<OpenClawConfig>("currentConfig").models.providers["deepseek"].models;
        var known = models.Single(m => m.id == "deepseek-reasoner");
        Assert.Equal((64000, 8192, true), (known.contextWindow, known.maxTokens, known.reasoning));
        var unknown = models.Single(m => m.id == "brand-new");
        Assert.Equal((65536, 8192, false), (unknown.contextWindow, unknown.maxTokens, unknown.reasoning));

        ed.Select("deepseek");
        var seen = Ui.Dialogs(() => ed.Click("ctxAddModel_Click"), f => { Ui.Combo(f).Text = "deepseek-chat"; Ui.Ok(f); });
        Assert.Equal("提示|模型 ID 已存在：deepseek-chat", seen[1]);
    }

    [Fact]
    public void J15_add_provider_fills_a_known_provider_and_saves_it()
    {
        using var ed = new Editor();
        Ui.Dialogs(() => ed.Click("btnAddProvider_Click"), f =>
        {
            Ui.Combo(f).SelectedItem = "anthropic";
            Ui.Controls(f).OfType<TextBox>().ElementAt(1).Text = "ak-1";
            Ui.Ok(f);
        });
        var saved = ed.Provider("anthropic");
        Assert.Equal("https://api.anthropic.com/v1", (string)saved["baseUrl"]);
        Assert.Equal("ak-1", (string)saved["apiKey"]);
        Assert.Equal("anthropic", (string)saved["api"]);
        Assert.Contains("anthropic", Names(ed.Tree.Nodes));
    }

    [Fact]
    public void J16_built_in_providers_fill_welravia_from_the_model_list()
    {
        using var ed = new Editor();
        ed.Click("btnDemo_Click");
        var ids = ed.Provider("welravia")["models"].AsArray().Select(m => (string)m["id"]).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.Subset(new HashSet<string>(ids), new HashSet<string>(ModelRegistry.GetModelIds("welravia")));
        Assert.Equal("glm-5", (string)ed.Provider("welravia")["models"][0]["id"]);
        Assert.NotNull(ed.Aliases["welravia/kimi-k2.5"]);
        Assert.Contains("（来源:builtin，TTL:600s，URL:http://127.0.0.1:18765/models.json）（已自动保存）", ed.Status);
    }

    [Fact]
    public void J17_reset_keeps_only_the_default_model_and_selects_it()
    {
        using var ed = new Editor();
        Ui.Dialogs(() => ed.Click("btnResetDefault_Click"));
        var providers = ed.Disk["models"]["providers"].AsObject();
        Assert.Equal("免费小模型【测试用】", providers.Single().Key);
        Assert.Equal("ernie-3.5-8k", (string)providers.Single().Value["models"].AsArray().Single()["id"]);
        Assert.Equal("ernie-3.5-8k", (string)ed.Aliases["免费小模型【测试用】/ernie-3.5-8k"]["alias"]);
        Assert.Equal("免费小模型【测试用】/ernie-3.5-8k", ((ModelInfo)ed.Tree.SelectedNode.Tag).fullName);
    }

    [Fact]
    public void J18_test_connection_posts_with_the_key_and_reports_success()
    {
        using var server = new Peer(body => (200, "{}"));
        using var ed = new Editor(Editor.Sample.Replace("https://api.deepseek.com/v1", server.Url));
        ed.Select("deepseek/deepseek-chat");
        var btnTest = ed.F<Button>("btnTest");
        var seen = Ui.Dialogs(() => btnTest.Enabled, () => ed.Click("btnTest_Click"));
        Assert.StartsWith("检测成功|模型 deepseek/deepseek-chat 连接成功！", seen.Single());
        Assert.Equal("POST /v1/chat/completions Bearer sk-one", server.Requests.Single());
    }
}

/// <summary>A local HTTP peer on 127.0.0.1 that answers each request through reply.</summary>
internal sealed class Peer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly List<string> Requests = new List<string>();
    public readonly string Url;

    public Peer(Func<string, (int status, string body)> reply, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = "http://127.0.0.1:" + port + "/v1";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Authorization"]);
                    var (status, text) = reply(body);
                    ctx.Response.StatusCode = status;
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch { }
            }
        });
    }

    public void Dispose() => listener.Close();
}
