using System.Drawing;
using System.Windows.Forms;

namespace OpenClawJsonViewer;

/// <summary>Asks for a new provider. A provider known to ModelRegistry fills its Base URL and API type.</summary>
public class AddProviderDialog : Form
{
    private ComboBox cboProviderId;
    private TextBox txtBaseUrl;
    private TextBox txtApiKey;
    private ComboBox cboApiType;
    private Button btnOk;
    private Button btnCancel;

    public string ProviderId => cboProviderId.Text;
    public string BaseUrl => txtBaseUrl.Text;
    public string ApiKeyValue => txtApiKey.Text;
    public string ApiType => cboApiType.Text;

    public static string[] GetModelsForProvider(string providerId) => ModelRegistry.GetModelIds(providerId);

    public AddProviderDialog()
    {
        cboProviderId = new ComboBox { Location = new Point(100, 15), Size = new Size(280, 25) };
        cboProviderId.Items.AddRange(ModelRegistry.Providers.Keys.OrderBy(k => k).ToArray());
        cboProviderId.SelectedIndexChanged += cboProviderId_SelectedIndexChanged;
        txtBaseUrl = new TextBox { Location = new Point(100, 47), Size = new Size(280, 23) };
        txtApiKey = new TextBox { Location = new Point(100, 79), Size = new Size(280, 23) };
        cboApiType = new ComboBox { Location = new Point(100, 111), Size = new Size(280, 25), Text = "openai-completions" };
        cboApiType.Items.AddRange(new object[] { "openai-completions", "anthropic", "google-gemini", "openai-embeddings" });
        btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(214, 152), Size = new Size(75, 26) };
        btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(305, 152), Size = new Size(75, 26) };

        Text = "增加供应商";
        Font = new Font("Microsoft YaHei UI", 9F);
        ClientSize = new Size(395, 192);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        Controls.AddRange(new Control[]
        {
            new Label { Text = "供应商ID:", Location = new Point(15, 18), AutoSize = true }, cboProviderId,
            new Label { Text = "Base URL:", Location = new Point(15, 50), AutoSize = true }, txtBaseUrl,
            new Label { Text = "API Key:", Location = new Point(15, 82), AutoSize = true }, txtApiKey,
            new Label { Text = "API 类型:", Location = new Point(15, 114), AutoSize = true }, cboApiType,
            btnOk, btnCancel
        });
    }

    private void cboProviderId_SelectedIndexChanged(object sender, EventArgs e)
    {
        ProviderMeta meta = ModelRegistry.GetProviderMeta(cboProviderId.SelectedItem?.ToString() ?? "");
        if (meta == null) return;
        txtBaseUrl.Text = meta.BaseUrl;
        cboApiType.Text = meta.ApiType;
    }
}
