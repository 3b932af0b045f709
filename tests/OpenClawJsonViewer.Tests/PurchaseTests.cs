/*
 * Tests the purchase flow and the licence kept in the current user's registry. Each test starts
 * with no Software\OpenClaw key and a fresh copy of OpenClawPayment.exe in the OpenClawPayment
 * folder under the startup path. Dispose removes the key, the result file and that folder. Tests
 * drive the dialogs through Ui.Dialogs, which answers each window that opens and returns its
 * caption and message joined by "|". Writing "paid" to the result file before a purchase makes the
 * flow succeed; with no file, the purchase ends unpaid.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace OpenClawJsonViewer.Tests;

/// <summary>J20 and J21. The payment stand-in sits where PurchaseAndSaveAsync looks for it, for each test.</summary>
public class PurchaseTests : IDisposable
{
    /// <summary>
    /// Static and shared by every test in the temp folder. After a paid purchase it no longer
    /// exists, and Dispose deletes it again, which does nothing when it is missing.
    /// </summary>
    private static readonly string ResultFile = Path.Combine(Path.GetTempPath(), "OpenClawPayment_result.txt");
    /// <summary>
    /// The copied executable goes here, next to the program under test.
    /// </summary>
    private readonly string paymentDir = Path.Combine(Application.StartupPath, "OpenClawPayment");

    public PurchaseTests()
    {
        // Sets invariant culture and a WinForms synchronization context, so async continuations
        // and dialogs run on this thread while Ui.Dialogs pumps messages.
        Ui.Init();
        // Passing false means a missing key throws nothing. Clearing it here is why J21 can assert
        // that there is no licence before saving one.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\OpenClaw", false);
        Directory.CreateDirectory(paymentDir);
        // The overwrite flag lets the copy succeed when an earlier run left the file behind.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenClawPayment.exe"), Path.Combine(paymentDir, "OpenClawPayment.exe"), true);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\OpenClaw", false);
        File.Delete(ResultFile);
        Directory.Delete(paymentDir, true);
    }

    /// <summary>Fills the dialog; sent stands for the verification mail, whose code the dialog keeps.</summary>
    private static void Fill(Form dlg, string email, string code, bool sent = true)
    {
        // Sets the private verifyCode directly, in place of a sent mail. Null makes the dialog act
        // as if no code was ever requested, which the test at 70 expects to be refused.
        typeof(PurchaseDialog).GetField("verifyCode", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dlg, sent ? "123456" : null);
        Ui.Field<TextBox>(dlg, "txtEmail").Text = email;
        Ui.Field<TextBox>(dlg, "txtCode").Text = code;
    }

    [Fact]
    public void J20_purchase_offers_the_saved_email_and_the_payment_stand_in_answers_unpaid()
    {
        // Expires yesterday, so the saved email is still offered but CheckAuthorization stays
        // false.
        LicenseHelper.SaveAuthorization("old@example.com", DateTime.Now.AddDays(-1));
        using var ed = new Editor();
        string offered = null;
        // Waits for two windows: the purchase dialog, answered by the lambda, then the result
        // message, which gets the default Ok.
        var seen = Ui.Dialogs(s => s.Count >= 2, () => ed.Click("btnPurchase_Click"), f =>
        {
            offered = Ui.Field<TextBox>(f, "txtEmail").Text;
            Ui.Field<RadioButton>(f, "rdoPackage200").Checked = true;
            Fill(f, "vip@example.com", "123456");
            // Press clicks through BeginInvoke, so the message box this click opens is caught by
            // the timer rather than blocking here.
            Ui.Press(f, "购买并保存");
        });
        Assert.Equal("old@example.com", offered);
        // The unpaid answer leaves the old email and the expired licence in place and the config
        // file untouched.
        Assert.Equal("提示|支付已取消或未完成。", seen[1]);
        Assert.False(LicenseHelper.CheckAuthorization());
        Assert.Equal("old@example.com", LicenseHelper.GetSavedEmail());
        Assert.Equal(Editor.Sample, File.ReadAllText(ed.FilePath));
    }

    [Fact]
    public void Purchase_dialog_takes_pricing_json_and_refuses_a_bad_email_and_a_missing_or_wrong_code()
    {
        using var dlg = new PurchaseDialog();
        dlg.Show();
        Assert.Equal("200元 - 远程支持（远程协助）", Ui.Field<RadioButton>(dlg, "rdoPackage200").Text);
        string refusal(string email, string code, bool sent)
        {
            Fill(dlg, email, code, sent);
            // Single holds because each refusal opens exactly one message box and nothing else.
            return Ui.Dialogs(() => Ui.Click(dlg, "btnPurchase_Click")).Single();
        }
        Assert.Equal("提示|请输入有效的邮箱地址", refusal("not-an-email", "123456", true));
        Assert.Equal("提示|请先获取验证码", refusal("vip@example.com", "", false));
        Assert.Equal("提示|验证码错误", refusal("vip@example.com", "654321", true));

        Fill(dlg, "vip@example.com", "123456");
        Ui.Click(dlg, "btnPurchase_Click");
        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        // Whatever package the dialog preselects gives this email, package and amount once the
        // code matches.
        Assert.Equal(("vip@example.com", "客服支持", 30m), (dlg.Email, dlg.PackageType, dlg.Amount));
    }

    [Fact]
    public void A_paid_purchase_saves_the_licence_warns_that_the_upload_was_refused_and_saves_the_config()
    {
        using var ed = new Editor();
        File.WriteAllText(ResultFile, "paid");
        Task purchase = null;
        // The predicate runs only after act has assigned purchase, so it is never null when read.
        // The private async method is called directly, without the dialog.
        var seen = Ui.Dialogs(_ => purchase.IsCompleted, () => purchase = (Task)Ui.Call(ed.Control, "PurchaseAndSaveAsync", "vip@example.com", "远程支持", 200m));
        // Two messages appear in this order: the server sync failure, then the success notice.
        Assert.StartsWith("服务器同步失败|授权已保存到本机，但同步到服务器失败", seen[0]);
        Assert.StartsWith("WelraVia for OpenClaw|购买成功！\n\n授权邮箱: vip@example.com", seen[1]);
        Assert.True(LicenseHelper.CheckAuthorization());
        Assert.Equal("vip@example.com", LicenseHelper.GetSavedEmail());
        Assert.False(File.Exists(ResultFile));
        // Exactly one backup shows that the config was saved once.
        Assert.Single(Directory.GetFiles(ed.Dir, "openclaw.json.bak.*"));
        Assert.Equal("购买成功（本机授权有效，服务器同步失败）", ed.Status);
    }

    [Fact]
    public void J21_licence_holds_with_this_machines_unexpired_local_licence_and_the_server_refuses()
    {
        Assert.False(LicenseHelper.CheckAuthorization());
        LicenseHelper.SaveAuthorization("vip@example.com", DateTime.Now.AddDays(30));
        Assert.True(LicenseHelper.CheckAuthorization());
        Assert.Equal("vip@example.com", LicenseHelper.GetSavedEmail());
    }

    [Fact]
    public void An_expired_licence_or_one_for_another_machine_is_refused()
    {
        LicenseHelper.SaveAuthorization("vip@example.com", DateTime.Now.AddDays(-1));
        Assert.False(LicenseHelper.CheckAuthorization());
        // Writes LicenseData by hand with a serial that is not this machine's and an expiry far
        // ahead, so the refusal at 111 can come only from the serial.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\OpenClaw"))
            key.SetValue("LicenseData", "serial=ANOTHER-MACHINE\nemail=vip@example.com\nexpire=2099-01-01 00:00:00");
        Assert.False(LicenseHelper.CheckAuthorization());
    }
}
