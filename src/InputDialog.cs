using System.Drawing;
using System.Windows.Forms;

namespace OpenClawJsonViewer;

/// <summary>Asks for one value: a prompt and an editable list that holds the default value.</summary>
public class InputDialog : Form
{
    private Label lblPrompt;
    private ComboBox cboValue;
    private Button btnOk;
    private Button btnCancel;

    public string Value => cboValue.Text;

    public InputDialog(string title, string prompt, string defaultValue, string[] options = null)
    {
        lblPrompt = new Label { AutoSize = true, Location = new Point(15, 15), Text = prompt };
        cboValue = new ComboBox { Location = new Point(15, 40), Size = new Size(360, 25) };
        if (options != null) cboValue.Items.AddRange(options);
        cboValue.Text = defaultValue;
        btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(214, 80), Size = new Size(75, 26) };
        btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(300, 80), Size = new Size(75, 26) };

        Text = title;
        Font = new Font("Microsoft YaHei UI", 9F);
        ClientSize = new Size(390, 120);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        Controls.AddRange(new Control[] { lblPrompt, cboValue, btnOk, btnCancel });
    }
}
