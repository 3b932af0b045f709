using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace OpenClawJsonViewer.Tests;

/// <summary>Reaches private handlers and fields, and answers the dialogs that a call opens.</summary>
internal static class Ui
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static void Init()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, All).GetValue(o);

    public static object Call(object o, string name, params object[] args)
    {
        try { return o.GetType().GetMethod(name, All).Invoke(o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static void Click(object o, string handler) => Call(o, handler, null, EventArgs.Empty);

    /// <summary>Hands keys to the focused control's ProcessCmdKey, which a key press goes through first.</summary>
    public static void Key(Control focused, Keys keys)
    {
        focused.Focus();
        Call(focused, "ProcessCmdKey", new Message(), keys);
    }

    public static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

    /// <summary>Clicks the button with one of these texts, from the message loop, so a dialog it opens can be answered too.</summary>
    public static void Press(Form f, params string[] texts)
    {
        Button button = Controls(f).OfType<Button>().First(b => texts.Contains(b.Text));
        f.BeginInvoke(new Action(button.PerformClick));
    }

    public static void Ok(Form f) => Press(f, "OK", "Yes", "确定");

    /// <summary>The first ComboBox of a dialog: InputDialog's value, AddProviderDialog's provider id.</summary>
    public static ComboBox Combo(Form f) => Controls(f).OfType<ComboBox>().First();

    /// <summary>
    /// Runs act, then pumps messages until done(dialogs so far) holds. Each dialog that opens meanwhile is
    /// handed to the next answer (Ok when there is none). Returns "caption|message" for each dialog.
    /// </summary>
    public static List<string> Dialogs(Func<List<string>, bool> done, Action act, params Action<Form>[] answers)
    {
        var seen = new List<string>();
        Exception failure = null;
        var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!f.Visible || !before.Add(f)) continue;
                FieldInfo text = f.GetType().GetField("msgbox_text", All);
                seen.Add(f.Text + "|" + text?.GetValue(f));
                try { (seen.Count <= answers.Length ? answers[seen.Count - 1] : Ok)(f); }
                catch (Exception ex) { failure = ex; f.Close(); }
            }
        };
        timer.Start();
        try
        {
            act();
            var until = DateTime.Now.AddSeconds(60);
            while (!done(seen) && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(seen), "timed out");
            if (failure != null) throw failure;
        }
        finally { timer.Dispose(); }
        return seen;
    }

    public static List<string> Dialogs(Func<bool> done, Action act, params Action<Form>[] answers) => Dialogs(_ => done(), act, answers);

    public static List<string> Dialogs(Action act, params Action<Form>[] answers) => Dialogs(_ => true, act, answers);
}

/// <summary>
/// The main window on a temp copy of openclaw.json, and the editor in its tab. The user's path history
/// is kept aside while it lives, so MainForm opens no other tab, and is put back on Dispose.
/// </summary>
internal sealed class Editor : IDisposable
{
    public const string Sample = @"{
  ""meta"": { ""lastTouchedVersion"": ""2026.1.1"" },
  ""models"": {
    ""mode"": ""merge"",
    ""providers"": {
      ""welravia"": {
        ""baseUrl"": ""https://api.model-gateway.example/v1"", ""apiKey"": ""wk-shared"", ""api"": ""openai-completions"",
        ""models"": [ { ""id"": ""glm-5"", ""name"": ""glm-5"", ""contextWindow"": 128000, ""maxTokens"": 8192, ""apiKey"": ""wk-own"" },
                     { ""id"": ""mystery"" } ]
      },
      ""deepseek"": {
        ""baseUrl"": ""https://api.deepseek.com/v1"", ""apiKey"": ""sk-one"", ""api"": ""openai-completions"",
        ""models"": [
          { ""id"": ""deepseek-chat"", ""name"": ""deepseek-chat"", ""contextWindow"": 100000, ""maxTokens"": 8192, ""reasoning"": false, ""input"": [""text""] },
          { ""id"": ""deepseek-coder"" },
          { ""id"": ""DeepSeek-Chat "", ""name"": ""dup"" },
          { ""id"": ""  "", ""name"": ""blank"" }
        ]
      },
      ""ollama"": { ""baseUrl"": ""http://localhost:11434"", ""apiKey"": ""Any"", ""api"": ""openai-completions"",
                  ""models"": [ { ""id"": ""qwen2.5:7b"", ""contextWindow"": 32768, ""maxTokens"": 8192 } ] }
    }
  },
  ""agents"": { ""defaults"": { ""workspace"": ""/tmp/ws"", ""models"": { ""deepseek/deepseek-chat"": { ""alias"": ""ds"" } } } },
  ""gateway"": { ""port"": 18789 }
}";

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ocv-" + Guid.NewGuid().ToString("N"));
    public string FilePath => Path.Combine(Dir, "openclaw.json");
    public readonly MainForm Main;
    public readonly ModelEditorControl Control;
    public static readonly string History = (string)typeof(MainForm).GetField("HistoryFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    private readonly byte[] kept = File.Exists(History) ? File.ReadAllBytes(History) : null;

    public Editor(string json = Sample)
    {
        Ui.Init();
        if (kept != null) File.Delete(History);
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, json);
        Main = new MainForm(Dir);
        Main.Show();
        Control = (ModelEditorControl)Tabs.SelectedTab.Controls[0];
    }

    public TabControl Tabs => Ui.Field<TabControl>(Main, "tabControl");
    public T F<T>(string name) => Ui.Field<T>(Control, name);
    public void Click(string handler) => Ui.Click(Control, handler);
    public string Status => F<Label>("lblStatus").Text;
    public TreeView Tree => F<TreeView>("treeModels");
    public JsonNode Disk => JsonNode.Parse(File.ReadAllText(FilePath));
    public JsonNode Provider(string id) => Disk["models"]["providers"][id];
    public JsonNode Aliases => Disk["agents"]["defaults"]["models"];

    /// <summary>Selects "provider" or "provider/model" in the tree, as a click would.</summary>
    public void Select(string path) => Tree.SelectedNode = Node(path);

    /// <summary>Presses the right button on the node, which comes before its context menu opens.</summary>
    public void RightClick(string path)
    {
        var at = Node(path).Bounds.Location + new System.Drawing.Size(2, 2);
        Ui.Call(Tree, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, at.X, at.Y, 0));
    }

    public TreeNode Node(string path)
    {
        string[] p = path.Split(new[] { '/' }, 2);
        TreeNode node = Tree.Nodes.Cast<TreeNode>().First(n => n.Text == p[0]);
        return p.Length > 1 ? node.Nodes.Cast<TreeNode>().First(n => ((ModelInfo)n.Tag).modelId == p[1]) : node;
    }

    public void Dispose()
    {
        Main.Dispose();
        Directory.Delete(Dir, true);
        if (kept != null) File.WriteAllBytes(History, kept);
        else if (File.Exists(History)) File.Delete(History);
    }
}
