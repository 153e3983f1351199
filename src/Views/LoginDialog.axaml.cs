/*
 * Avalonia login window that hands authentication to an IForumPlugin. The plugin constructor shows
 * the plugin's account hint, reveals the SMS panel and wires its send button only if the plugin
 * supports SMS login, then wires login and cancel. Callers read IsSuccess after the window closes.
 * Plugin failures and exceptions are shown in lblError, not rethrown.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ForumGuangChang.Services;

namespace ForumGuangChang.Views;

public partial class LoginDialog : Window
{
    private readonly IForumPlugin _plugin;

    public bool IsSuccess { get; private set; }

    /// <summary>
    /// Leaves _plugin unset and wires no buttons.
    /// </summary>
    public LoginDialog()
    {
        InitializeComponent();
    }

    public LoginDialog(IForumPlugin plugin)
    {
        InitializeComponent();
        _plugin = plugin;
        lblAccountHint.Text = plugin.AccountHint;

        if (plugin.SupportsSmsLogin)
        {
            smsPanel.IsVisible = true;
            btnSendCode.Click += async (_, _) => await SendSmsCode();
        }

        btnLogin.Click += async (_, _) => await DoLogin();
        btnCancel.Click += (_, _) => Close();
    }

    private async Task SendSmsCode()
    {
        var phone = txtPhone.Text?.Trim();
        if (string.IsNullOrEmpty(phone)) { lblError.Text = "请输入手机号"; return; }

        try
        {
            await _plugin.SendSmsCode(phone);
            lblError.Text = "验证码已发送";
        }
        catch (Exception ex)
        {
            lblError.Text = $"发送失败：{ex.Message}";
        }
    }

    private async Task DoLogin()
    {
        try
        {
            bool success;
            // SMS login is used only if the panel is shown and a code was typed. Otherwise account
            // and untrimmed password go to Login.
            if (smsPanel.IsVisible && !string.IsNullOrEmpty(txtCode.Text))
            {
                success = await _plugin.LoginWithSms(txtPhone.Text?.Trim() ?? "", txtCode.Text?.Trim() ?? "");
            }
            else
            {
                success = await _plugin.Login(txtAccount.Text?.Trim() ?? "", txtPassword.Text ?? "");
            }

            // A false result keeps the window open for another try.
            if (success)
            {
                IsSuccess = true;
                Close();
            }
            else
            {
                lblError.Text = "登录失败";
            }
        }
        catch (Exception ex)
        {
            lblError.Text = $"登录失败：{ex.Message}";
        }
    }
}
