/*
 * Tests the rules behind the editor. The limit checks and the comparison with official values are
 * table-driven theories. The Welravia model list is fetched, cached and has a builtin fallback. A
 * file that fails schema validation is never written. Save handles limit errors and per-model
 * fields, and Add Provider applies its rules. Connection tests run against Peer, a local HTTP
 * endpoint built from a function that maps the request text to a status and body. Editor and
 * Ui.Dialogs drive the real MainForm and answer every dialog it opens.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace OpenClawJsonViewer.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{

    /// <summary>
    /// The rows bound the thresholds. A context of 10,000,000 and output of 1,000,000 raise
    /// nothing, while 20,000,000 and 2,000,000 raise warnings. Equal values, 8192 and 8192, are
    /// allowed. Zero context gives two errors at once.
    /// </summary>
    [Theory]
    [InlineData(0, 4096, "上下文窗口必须大于 0|输出上限 (4,096) 不能超过上下文窗口 (0)", "")]
    [InlineData(0, 0, "上下文窗口必须大于 0|输出上限必须大于 0", "")]
    [InlineData(8192, 8192, "", "")]
    [InlineData(10000000, 1000000, "", "")]
    [InlineData(8192, 2000000, "输出上限 (2,000,000) 不能超过上下文窗口 (8,192)", "输出上限值异常大 (2,000,000)，请确认")]
    [InlineData(20000000, 4096, "", "上下文窗口值异常大 (20,000,000)，请确认")]
    public void Validate_reports_every_error_and_warning_of_the_limits(int context, int maxTokens, string errors, string warnings)
    {
        // The expected "4,096" style grouping relies on the invariant culture set here.
        Ui.Init();
        ModelRegistry.Validate(context, maxTokens, out var e, out var w);
        Assert.Equal(errors, string.Join("|", e));
        Assert.Equal(warnings, string.Join("|", w));
    }

    /// <summary>
    /// deepseek-chat differs only in context, 64,000 official against 128,000, so only that diff is
    /// set. The id with capitals reports nothing, even with limits of 1.
    /// </summary>
    [Theory]
    [InlineData("deepseek", "deepseek-chat", 128000, 8192, "上下文官方: 64,000，当前: 128,000", null)]
    [InlineData("welravia", "deepseek-chat", 128000, 8192, null, null)]
    [InlineData("deepseek", "DeepSeek-Chat", 1, 1, null, null)]
    [InlineData("baidu", "ernie-4.0", 4096, 4096, "上下文官方: 8,192，当前: 4,096", "最大Token官方: 2,048，当前: 4,096")]
    public void CompareWithOfficial_reports_only_the_fields_that_differ_from_the_providers_entry(string provider, string model, int context, int maxTokens, string? contextDiff, string? maxDiff)
    {
        Ui.Init();
        ModelRegistry.CompareWithOfficial(provider, model, context, maxTokens, out var c, out var m);
        Assert.Equal(contextDiff, c);
        Assert.Equal(maxDiff, m);
    }

    [Fact]
    public void Model_list_is_fetched_then_cached_and_falls_back_to_the_registry()
    {
        try
        {
            // The peer listens on port 18765, where the list request is sent.
            using (var peer = new Peer(_ => (200, @"[{""id"":""remote-1"",""contextWindow"":1000,""maxTokens"":100}]"), 18765))
            {
                // Passing true fetches even when a cache exists. The offline call shows this by
                // returning builtin rather than cache.
                var first = ModelListService.GetWelraviaModelsWithStatus(true);
                Assert.Equal("remote", first.source);
                Assert.Equal(("remote-1", 1000, 100), (first.models.Single().id, first.models[0].contextWindow, first.models[0].maxTokens));
                Assert.Equal("cache", ModelListService.GetWelraviaModelsWithStatus(false).source);
                // The cached call made no second request.
                Assert.Single(peer.Requests);
            }
            // The peer is disposed by now, so the fetch fails and the list comes from
            // ModelRegistry.
            var offline = ModelListService.GetWelraviaModelsWithStatus(true);
            Assert.Equal("builtin", offline.source);
            Assert.Equal(ModelRegistry.GetModelIds("welravia"), offline.models.Select(m => m.id));
            Assert.Equal(64000, offline.models.Single(m => m.id == "deepseek-reasoner").contextWindow);
        }
        finally
        {
            // Clears the static cache so other tests do not see remote-1.
            typeof(ModelListService).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    [Fact]
    public void A_file_without_providers_is_refused_and_never_saved_nor_replaced_by_the_quick_actions()
    {
        // Has models but no providers, which is the schema failure asserted at 185.
        const string bad = @"{ ""models"": { ""mode"": ""merge"" } }";
        Editor ed = null;
        // The validation message opens inside the constructor, so construction itself must run
        // inside Dialogs.
        var seen = Ui.Dialogs(() => ed = new Editor(bad));
        using (ed)
        {
            Assert.Equal("Schema 验证失败|缺少 providers 节点", seen.Single());
            Assert.Empty(ed.Tree.Nodes);
            seen = Ui.Dialogs(() => ed.Click("btnSave_Click"));
            Assert.StartsWith("禁止保存|当前文件未通过 Schema 验证", seen.Single());
            Assert.Equal("未通过 Schema 验证，保存已拦截", ed.Status);
            // Each quick action gets every text and combo box filled with "p" and confirmed. Its
            // last dialog must still be the save refusal.
            foreach (string button in new[] { "btnDemo_Click", "btnAddProvider_Click", "btnResetDefault_Click" })
                Assert.StartsWith("禁止保存|当前文件未通过 Schema 验证", Ui.Dialogs(() => ed.Click(button), f =>
                {
                    foreach (Control box in Ui.Controls(f).Where(c => c is TextBox || c is ComboBox)) box.Text = "p";
                    Ui.Ok(f);
                }).Last());
            // The file is byte-for-byte unchanged and no backup was made.
            Assert.Equal(bad, File.ReadAllText(ed.FilePath));
            Assert.Empty(Directory.GetFiles(ed.Dir, "*.bak.*"));
        }
    }

    [Fact]
    public void Save_asks_on_limit_errors_and_warnings_and_No_keeps_the_file()
    {
        using var ed = new Editor();
        ed.Select("deepseek/deepseek-chat");
        // The Sample gives deepseek-chat a context of 100,000, so 200,000 is an error. Answering
        // No leaves the file unsaved.
        ed.F<TextBox>("txtMaxTokens").Text = "200000";
        var seen = Ui.Dialogs(() => ed.Click("btnSave_Click"), f => Ui.Press(f, "No"));
        Assert.StartsWith("校验错误|以下问题需要修复：\n\n· 输出上限 (200,000) 不能超过上下文窗口 (100,000)", seen.Single());
        Assert.Equal(Editor.Sample, File.ReadAllText(ed.FilePath));
        Assert.NotEqual("配置已保存！", ed.Status);

        // With a 20,000,000 context, 200,000 is valid, so only the warning appears. Its default Ok
        // answer saves.
        ed.F<TextBox>("txtContext").Text = "20000000";
        seen = Ui.Dialogs(() => ed.Click("btnSave_Click"));
        Assert.StartsWith("校验警告|以下值可能不合理：\n\n· 上下文窗口值异常大 (20,000,000)，请确认", seen.Single());
        Assert.Equal(20000000, (int)ed.Provider("deepseek")["models"][0]["contextWindow"]);
    }

    [Fact]
    public void Save_works_with_nothing_selected_stores_a_models_api_only_where_it_differs_and_provider_edits_with_ollama_locked_to_Any()
    {
        using var ed = new Editor();
        // Saving with nothing selected opens no dialog but still writes one backup.
        Assert.Empty(Ui.Dialogs(() => ed.Click("menuSave_Click")));
        Assert.Single(Directory.GetFiles(ed.Dir, "openclaw.json.bak.*"));
        ed.Select("deepseek/deepseek-coder");
        // The key equals the provider's sk-one, so it is not stored on the model, while the
        // differing api is stored.
        ed.F<ComboBox>("cboApiKey").Text = "sk-one";
        ed.F<ComboBox>("cboApiType").Text = "anthropic";
        ed.Click("btnSave_Click");
        var coder = ed.Provider("deepseek")["models"].AsArray().Single(m => (string)m["id"] == "deepseek-coder");
        Assert.Null(coder["apiKey"]);
        Assert.Equal("anthropic", (string)coder["api"]);

        // An unedited model under ollama stores neither apiKey nor api.
        ed.Select("ollama/qwen2.5:7b");
        ed.Click("btnSave_Click");
        var qwen = ed.Provider("ollama")["models"][0];
        Assert.Null(qwen["apiKey"]);
        Assert.Null(qwen["api"]);

        ed.Select("deepseek");
        ed.F<TextBox>("txtBaseUrl").Text = "https://proxy.example/v1";
        ed.F<ComboBox>("cboApiKey").Text = "sk-new";
        ed.F<ComboBox>("cboApiType").Text = "google-gemini";
        ed.Click("btnSave_Click");
        var deepseek = ed.Provider("deepseek");
        Assert.Equal(("https://proxy.example/v1", "sk-new", "google-gemini"), ((string)deepseek["baseUrl"], (string)deepseek["apiKey"], (string)deepseek["api"]));

        ed.Select("ollama");
        // Any typed key is replaced by Any for ollama.
        ed.F<ComboBox>("cboApiKey").Text = "secret";
        ed.Click("btnSave_Click");
        Assert.Equal("Any", (string)ed.Provider("ollama")["apiKey"]);
    }

    [Fact]
    public void Add_provider_refuses_an_empty_or_existing_id_and_gives_ollama_key_Any()
    {
        // deepseek exists with no fields, so the check at 268 shows it was not overwritten.
        using var ed = new Editor(@"{ ""models"": { ""providers"": { ""deepseek"": {} } } }");
        // Relies on the first TextBox being the base URL and the second the key.
        void fill(Form f, string id, string url, string key)
        {
            Ui.Combo(f).Text = id;
            var boxes = Ui.Controls(f).OfType<TextBox>().ToArray();
            boxes[0].Text = url;
            boxes[1].Text = key;
            Ui.Ok(f);
        }
        // A blank id counts as empty. seen[1] is the message, since seen[0] is the add dialog
        // itself.
        var seen = Ui.Dialogs(() => ed.Click("btnAddProvider_Click"), f => fill(f, " ", "http://x", "k"));
        Assert.Equal("提示|供应商ID和BaseURL不能为空", seen[1]);
        seen = Ui.Dialogs(() => ed.Click("btnAddProvider_Click"), f => fill(f, "deepseek", "http://x", "k"));
        Assert.Equal("提示|供应商 'deepseek' 已存在", seen[1]);
        Assert.Null(ed.Provider("deepseek")["baseUrl"]);

        Ui.Dialogs(() => ed.Click("btnAddProvider_Click"), f => fill(f, "ollama", "http://localhost:11434", "secret"));
        var ollama = ed.Provider("ollama");
        // The typed secret is ignored, and the api defaults to openai-completions.
        Assert.Equal(("Any", "openai-completions"), ((string)ollama["apiKey"], (string)ollama["api"]));
    }

    [Theory]
    [InlineData(400, @"{""error"":""model not found""}", "网络已通，但参数或接口格式不兼容|服务器已响应（状态码 400）", "⚠️ 参数或格式问题: 模型名可能不正确")]
    [InlineData(400, "Expected a value >= 32", "检测成功|模型 deepseek/deepseek-chat 连接成功！\n\n连接成功（已自动将最小输出 token 调整为 32）", "✅ 模型 deepseek/deepseek-chat 连接成功！")]
    [InlineData(401, "denied", "检测失败|认证失败\n\n诊断：认证失败：API Key 或认证方式不正确", "❌ 认证失败: 401")]
    [InlineData(503, "busy", "检测失败|连接失败\n\n诊断：HTTP 503", "❌ 连接失败: 503")]
    public void Test_connection_reports_each_answer_of_the_endpoint(int status, string body, string dialog, string statusLine)
    {
        // Any request containing ":32", the retry with the minimum output raised to 32, gets 200.
        // This lets the "Expected a value >= 32" row end in success.
        using var peer = new Peer(request => request.Contains(":32") ? (200, "{}") : (status, body));
        using var ed = new Editor(Editor.Sample.Replace("https://api.deepseek.com/v1", peer.Url));
        ed.Select("deepseek/deepseek-chat");
        // Done once btnTest is enabled again, meaning the check has finished.
        var seen = Ui.Dialogs(() => ed.F<Button>("btnTest").Enabled, () => ed.Click("btnTest_Click"));
        Assert.StartsWith(dialog, seen.Single());
        Assert.Equal(statusLine, ed.Status);
    }

    [Fact]
    public void Test_connection_reports_missing_settings_network_errors_and_timeouts()
    {
        // Sleeps 32 seconds, long enough for the editor to report a timeout first.
        using var slow = new Peer(_ => { Thread.Sleep(32000); return (200, "{}"); });
        using var closed = new Peer(_ => (200, "{}"));
        // Disposing it at once leaves a URL that nothing listens on, which gives the network
        // error.
        closed.Dispose();
        // Each provider lacks one thing in turn: base URL, key, a listening server, a timely
        // answer.
        using var ed = new Editor(@"{ ""models"": { ""providers"": {
            ""a-nourl"": { ""apiKey"": ""k"", ""models"": [ { ""id"": ""m"" } ] },
            ""b-nokey"": { ""baseUrl"": """ + closed.Url + @""", ""models"": [ { ""id"": ""m"" } ] },
            ""c-closed"": { ""baseUrl"": """ + closed.Url + @""", ""apiKey"": ""k"", ""models"": [ { ""id"": ""m"" } ] },
            ""d-slow"": { ""baseUrl"": """ + slow.Url + @""", ""apiKey"": ""k"", ""models"": [ { ""id"": ""m"" } ] } } } }");
        var btnTest = ed.F<Button>("btnTest");
        string test(string model)
        {
            ed.Select(model);
            return Ui.Dialogs(() => btnTest.Enabled, () => ed.Click("btnTest_Click")).Single();
        }
        Assert.Equal("错误|供应商缺少 baseUrl", test("a-nourl/m"));
        // No key on either the model or the provider is refused before any request is sent.
        Assert.Equal("错误|缺少 API Key（模型和供应商均未配置）", test("b-nokey/m"));
        Assert.StartsWith("检测失败|网络错误", test("c-closed/m"));
        Assert.StartsWith("❌ 网络错误: ", ed.Status);
        Assert.StartsWith("检测失败|连接超时", test("d-slow/m"));
        Assert.Equal("❌ 连接超时", ed.Status);
    }
}
