/*
 * Shows a modal form where the user picks one of three support packages, proves control of an
 * email address with a six-digit code sent over SMTP, and confirms. The constructor prefills the
 * saved email and starts loading prices, which relabel the radio buttons when they arrive. Sending
 * a code stores it in verifyCode and starts a 60-second cooldown on the send button. Purchase
 * compares the typed code against it, fills Email, PackageType and Amount, and closes with
 * DialogResult.OK for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Mail;
using System.Net;

namespace OpenClawJsonViewer;

public class PurchaseDialog : Form
{
    private System.ComponentModel.IContainer components;
    private List<PackageInfo> packages;
    /// <summary>
    /// Each stays null until a matching active entry arrives from the pricing service; purchase
    /// then falls back to built-in names and prices.
    /// </summary>
    private PackageInfo basicPackage;
    private PackageInfo remotePackage;
    private PackageInfo guidePackage;
    private RadioButton rdoPackage20;
    private RadioButton rdoPackage200;
    private RadioButton rdoPackage1000;
    private TextBox txtEmail;
    private TextBox txtCode;
    private Button btnSendCode;
    private Button btnPurchase;
    private Button btnCancel;
    private Label lblTitle;
    private Label lblEmail;
    private Label lblCode;
    private Label lblTip;
    
    public string Email { get; private set; }
    public string PackageType { get; private set; }
    public decimal Amount { get; private set; }
    
    /// <summary>
    /// Set before each send attempt, even one that fails, so any earlier code stops matching.
    /// </summary>
    private string verifyCode;
    private int countdown;
    private System.Windows.Forms.Timer countdownTimer;
    /// <summary>
    /// Written on the worker thread inside the send task and read on the UI thread after the await.
    /// </summary>
    private string lastSendError = "";

    public PurchaseDialog()
    {
        InitializeComponent();
        txtEmail.Text = LicenseHelper.GetSavedEmail();
        // Not awaited: the dialog shows at once with the default labels, and UpdatePackageDisplay
        // runs when the prices come back.
        LoadPricingAsync();
    }
    
    /// <summary>
    /// components owns the countdown timer, so disposing it also frees the timer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        this.lblTitle = new Label();
        this.rdoPackage20 = new RadioButton();
        this.rdoPackage200 = new RadioButton();
        this.rdoPackage1000 = new RadioButton();
        this.txtEmail = new TextBox();
        this.lblEmail = new Label();
        this.lblCode = new Label();
        this.txtCode = new TextBox();
        this.btnSendCode = new Button();
        this.btnPurchase = new Button();
        this.btnCancel = new Button();
        this.lblTip = new Label();
        this.countdownTimer = new System.Windows.Forms.Timer(components);
        this.SuspendLayout();

        // lblTitle
        this.lblTitle.AutoSize = true;
        this.lblTitle.Font = new Font("微软雅黑", 14F, FontStyle.Bold);
        this.lblTitle.ForeColor = Color.FromArgb(2, 159, 230);
        this.lblTitle.Location = new Point(20, 15);
        this.lblTitle.Name = "lblTitle";
        this.lblTitle.Text = "Vip年套餐";

        // rdoPackage20
        this.rdoPackage20.AutoSize = true;
        this.rdoPackage20.Checked = true;
        this.rdoPackage20.Font = new Font("微软雅黑", 9F);
        this.rdoPackage20.Location = new Point(40, 60);
        this.rdoPackage20.Text = "30元 - 客服支持（群内答疑）";
        this.rdoPackage20.UseVisualStyleBackColor = true;

        // rdoPackage200
        this.rdoPackage200.AutoSize = true;
        this.rdoPackage200.Font = new Font("微软雅黑", 9F);
        this.rdoPackage200.Location = new Point(40, 88);
        this.rdoPackage200.Text = "200元 - 远程支持（远程协助）";
        this.rdoPackage200.UseVisualStyleBackColor = true;

        // rdoPackage1000
        this.rdoPackage1000.AutoSize = true;
        this.rdoPackage1000.Font = new Font("微软雅黑", 9F);
        this.rdoPackage1000.Location = new Point(40, 116);
        this.rdoPackage1000.Text = "1000元 - 安装辅导（1小时1对1）";
        this.rdoPackage1000.UseVisualStyleBackColor = true;

        // lblEmail
        this.lblEmail.AutoSize = true;
        this.lblEmail.Font = new Font("微软雅黑", 9F);
        this.lblEmail.Location = new Point(40, 155);
        this.lblEmail.Text = "邮箱：";

        // txtEmail
        this.txtEmail.Font = new Font("微软雅黑", 9F);
        this.txtEmail.Location = new Point(100, 152);
        this.txtEmail.Size = new Size(280, 23);

        // lblCode
        this.lblCode.AutoSize = true;
        this.lblCode.Font = new Font("微软雅黑", 9F);
        this.lblCode.Location = new Point(40, 195);
        this.lblCode.Text = "验证码：";

        // txtCode
        this.txtCode.Font = new Font("微软雅黑", 9F);
        this.txtCode.Location = new Point(100, 192);
        this.txtCode.Size = new Size(100, 23);

        // btnSendCode
        this.btnSendCode.BackColor = Color.FromArgb(2, 159, 230);
        this.btnSendCode.FlatStyle = FlatStyle.Flat;
        this.btnSendCode.Font = new Font("微软雅黑", 9F);
        this.btnSendCode.ForeColor = Color.White;
        this.btnSendCode.Location = new Point(210, 192);
        this.btnSendCode.Size = new Size(100, 23);
        this.btnSendCode.Text = "发送验证码";
        this.btnSendCode.UseVisualStyleBackColor = false;
        this.btnSendCode.Click += btnSendCode_Click;

        // lblTip
        this.lblTip.AutoSize = true;
        this.lblTip.Font = new Font("微软雅黑", 8F);
        this.lblTip.ForeColor = Color.Gray;
        this.lblTip.Location = new Point(40, 225);
        this.lblTip.Text = "验证码将发送到您的邮箱，请注意查收";

        // btnPurchase
        this.btnPurchase.BackColor = Color.FromArgb(0, 153, 76);
        this.btnPurchase.FlatStyle = FlatStyle.Flat;
        this.btnPurchase.Font = new Font("微软雅黑", 10F, FontStyle.Bold);
        this.btnPurchase.ForeColor = Color.White;
        this.btnPurchase.Location = new Point(100, 260);
        this.btnPurchase.Size = new Size(120, 40);
        this.btnPurchase.Text = "购买并保存";
        this.btnPurchase.UseVisualStyleBackColor = false;
        this.btnPurchase.Click += btnPurchase_Click;

        // btnCancel
        this.btnCancel.BackColor = Color.FromArgb(150, 150, 150);
        this.btnCancel.FlatStyle = FlatStyle.Flat;
        this.btnCancel.Font = new Font("微软雅黑", 10F);
        this.btnCancel.ForeColor = Color.White;
        this.btnCancel.Location = new Point(240, 260);
        this.btnCancel.Size = new Size(100, 40);
        this.btnCancel.Text = "取消";
        this.btnCancel.UseVisualStyleBackColor = false;
        this.btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; };

        // countdownTimer
        this.countdownTimer.Interval = 1000;
        this.countdownTimer.Tick += countdownTimer_Tick;

        // PurchaseDialog
        this.AutoScaleDimensions = new SizeF(7F, 15F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(420, 330);
        this.Controls.Add(this.lblTip);
        this.Controls.Add(this.lblCode);
        this.Controls.Add(this.txtCode);
        this.Controls.Add(this.btnSendCode);
        this.Controls.Add(this.btnPurchase);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.txtEmail);
        this.Controls.Add(this.lblEmail);
        this.Controls.Add(this.rdoPackage1000);
        this.Controls.Add(this.rdoPackage200);
        this.Controls.Add(this.rdoPackage20);
        this.Controls.Add(this.lblTitle);
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "PurchaseDialog";
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "WelraVia订阅授权";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    
    private async void btnSendCode_Click(object? sender, EventArgs e)
    {
        string email = txtEmail.Text.Trim();
        if (string.IsNullOrEmpty(email) || !IsValidEmail(email)) 
        {
            MessageBox.Show("请输入有效的邮箱地址", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtEmail.Focus();
            return;
        }
        
        // The upper bound is exclusive, so the code is a six-digit number from 100000 to 999998.
        verifyCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        
        // Disabled while sending so a second click cannot start another send and replace the code
        // mid-flight.
        btnSendCode.Enabled = false;
        btnSendCode.Text = "发送中...";
        lastSendError = "";
        
        // The blocking SMTP send runs off the UI thread; the catch keeps the inner exception's
        // message when there is one, else the outer one.
        bool success = await Task.Run(() => 
        {
            try 
            {
                SendVerifyCodeEmail(email, verifyCode);
                return true;
            }
            catch (Exception ex) 
            { 
                lastSendError = ex.InnerException?.Message ?? ex.Message;
                return false; 
            }
        });
        
        if (success)
        {
            MessageBox.Show("验证码已发送到 " + email + "，请查收", "发送成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The button stays disabled; the timer counts down from 60 and re-enables it.
            countdown = 60;
            btnSendCode.Text = countdown + "秒";
            countdownTimer.Start();
        }
        else
        {
            // On failure the button comes back at once, with no cooldown.
            btnSendCode.Enabled = true;
            btnSendCode.Text = "发送验证码";
            MessageBox.Show("发送失败: " + (lastSendError ?? "未知错误"), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    /// <summary>
    /// Fires every 1000 ms: starting from 60 it shows 59 down to 1 on the first 59 ticks, and on
    /// the 60th stops, re-enables the button and offers a resend.
    /// </summary>
    private void countdownTimer_Tick(object? sender, EventArgs e)
    {
        countdown--;
        if (countdown <= 0) 
        {
            countdownTimer.Stop();
            btnSendCode.Enabled = true;
            btnSendCode.Text = "重新发送";
        } 
        else 
        { 
            btnSendCode.Text = countdown + "秒"; 
        }
    }
    
    /// <summary>
    /// Checks run in order: email valid, code requested, code matches. Each failure warns, focuses
    /// the relevant control and leaves the dialog open.
    /// </summary>
    private void btnPurchase_Click(object? sender, EventArgs e)
    {
        // Assigned before validation, so it holds the trimmed text even when the check fails.
        Email = txtEmail.Text.Trim();
        
        if (string.IsNullOrEmpty(Email) || !IsValidEmail(Email)) 
        { 
            MessageBox.Show("请输入有效的邮箱地址", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); 
            txtEmail.Focus(); 
            return; 
        }
        
        string inputCode = txtCode.Text.Trim();
        if (string.IsNullOrEmpty(verifyCode)) 
        { 
            MessageBox.Show("请先获取验证码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); 
            btnSendCode.Focus(); 
            return; 
        }

        
        // Exact, case-sensitive string match against the trimmed input.
        if (inputCode != verifyCode) 
        { 
            MessageBox.Show("验证码错误", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); 
            txtCode.Focus(); 
            return; 
        }
        
        // If pricing has not loaded or the package was inactive, the literal fallbacks apply, e.g.
        // the remote option yields 远程支持 and 200.
        if (rdoPackage20.Checked) 
        { 
            PackageType = basicPackage?.displayName ?? "客服支持"; 
            Amount = basicPackage?.price ?? 0.01m; 
        }
        else if (rdoPackage200.Checked) 
        { 
            PackageType = remotePackage?.displayName ?? "远程支持"; 
            Amount = remotePackage?.price ?? 200; 
        }
        else if (rdoPackage1000.Checked) 
        { 
            PackageType = guidePackage?.displayName ?? "安装辅导"; 
            Amount = guidePackage?.price ?? 1000; 
        }


        // The caller reads Email, PackageType and Amount once ShowDialog returns OK.
        this.DialogResult = DialogResult.OK;
        this.Close();
    }
    
    private async Task LoadPricingAsync()
    {
        packages = await PricingService.GetPackagesAsync();
        UpdatePackageDisplay();
    }

    /// <summary>
    /// Skips inactive entries and unknown ids; if an id repeats, the last active entry sets both
    /// the label and the stored package. Labels read as price元 - name（description）.
    /// </summary>
    private void UpdatePackageDisplay()
    {
        // When the pricing call returned null, the default labels remain.
        if (packages == null) return;
        
        foreach (var pkg in packages)
        {
            if (!pkg.active) continue;

            switch (pkg.id)
            {
                case "basic":
                    basicPackage = pkg;
                    rdoPackage20.Text = $"{pkg.price}元 - {pkg.displayName}（{pkg.description}）";
                    break;
                case "remote":
                    remotePackage = pkg;
                    rdoPackage200.Text = $"{pkg.price}元 - {pkg.displayName}（{pkg.description}）";
                    break;
                case "guide":
                    guidePackage = pkg;
                    rdoPackage1000.Text = $"{pkg.price}元 - {pkg.displayName}（{pkg.description}）";
                    break;
            }
        }
    }

    private bool IsValidEmail(string email)
    {
        try 
        { 
            var addr = new MailAddress(email); 
            return addr.Address == email; 
        }
        catch 
        { 
            return false; 
        }
    }
    
    /// <summary>
    /// Builds an HTML mail with the code in a styled span and sends it synchronously with SSL; any
    /// failure throws to the caller's catch.
    /// </summary>
    private void SendVerifyCodeEmail(string toEmail, string code)
    {
        string smtpHost = "smtp.exmail.qq.com";
        int smtpPort = 587;
        string fromEmail = "verify@mailer.example";
        string password = "YOUR_SMTP_PASSWORD";
        string fromName = "WelraVia";
        string subject = "WelraVia - 验证码";
        string body = $@"<!DOCTYPE html>
<html>
<head><meta charset='utf-8'></head>
<body style='font-family: Microsoft YaHei, Arial, sans-serif;'>
<div style='max-width: 500px; margin: 0 auto; padding: 20px;'>
    <h2 style='color: #029FEA;'></h2>    
    <p>验证码：</p>
    <div style='background: #f5f5f5; padding: 15px; border-radius: 5px; text-align: center; margin: 20px 0;'>
        <span style='font-size: 28px; font-weight: bold; color: #029FEA; letter-spacing: 8px;'>{code}</span>
    </div>
    <p style='color: #999; font-size: 12px;'>,有效期为5分钟，请勿泄露给他人。</p>
    <hr style='border: none; border-top: 1px solid #eee; margin: 20px 0;'>
    <p style='margin-top: 20px; color: #666;'>WelraVia软件开发团队</p>
   <p style=""margin-top: 20px; color: #666; font-family: sans-serif; font-size: 14px;"">
  www.WelraVia.example
</p>
</div>
</body>
</html>";
        
        using (SmtpClient smtp = new SmtpClient(smtpHost, smtpPort))
        {
            smtp.EnableSsl = true;
            smtp.Credentials = new NetworkCredential(fromEmail, password);
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
            // In milliseconds, so a stalled send fails after 30 seconds.
            smtp.Timeout = 30000;
            
            MailMessage mail = new MailMessage();
            mail.From = new MailAddress(fromEmail, fromName);
            mail.To.Add(toEmail);
            mail.Subject = subject;
            mail.Body = body;
            mail.IsBodyHtml = true;
            
            smtp.Send(mail);
        }
    }
}
