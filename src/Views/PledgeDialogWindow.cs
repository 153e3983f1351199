/*
 * Shows a pledge text for a given type, keeps the agree button locked until a countdown ends, and
 * on agreement records acceptance and runs a caller-supplied callback. The constructor builds the
 * layout, starts a thread-pool timer and fires a "view" report. Each tick lowers the shared
 * counter off the UI thread and posts the label update to the UI thread, enabling the button at
 * zero. Agreeing needs the checkbox, then stops the timer, reports "agree", saves the accepted
 * flag, closes the window and invokes the callback; closing by any route also disposes the timer.
 */
using System;
using System.Threading;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ForumGuangChang.Services;
using ForumGuangChang.Utils;

namespace ForumGuangChang.Views;

public class PledgeDialogWindow : Window
{
    private readonly string _type;
    private readonly Action _onAgree;
    private CheckBox? _check;
    private Button? _btnAgree;
    private Timer? _timer;
    /// <summary>
    /// Only the timer callback decrements this; with ReadSeconds 3 the label goes "(3秒)", "(2秒)",
    /// "(1秒)", then the plain text once it reaches 0.
    /// </summary>
    private int _secondsLeft = PledgeTexts.ReadSeconds;

    private PledgeDialogWindow() { }

    public PledgeDialogWindow(string type, Action onAgree) : this()
    {
        _type = type;
        _onAgree = onAgree;
        BuildUi();
        // The report task is discarded, so the window neither waits for it nor sees its failures.
        _ = MediaUploadService.ReportPledgeAsync(_type, "view");
    }

    private void BuildUi()
    {
        Title = PledgeTexts.Title;
        Width = 560;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        CanResize = false;

        var grid = new Grid { Margin = new Avalonia.Thickness(16) };
        // Row 0 takes all remaining height for the scrolling body; rows 1 to 3 size to the
        // checkbox, tip and button.
        grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        grid.RowDefinitions.Add(new RowDefinition(0, GridUnitType.Auto));
        grid.RowDefinitions.Add(new RowDefinition(0, GridUnitType.Auto));
        grid.RowDefinitions.Add(new RowDefinition(0, GridUnitType.Auto));

        // 承诺书正文
        var scroller = new ScrollViewer();
        var body = new TextBlock
        {
            Text = PledgeTexts.Body(_type),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21
        };
        scroller.Content = body;
        AutomationProperties.SetName(scroller, "承诺书正文。请仔细阅读，" +
            PledgeTexts.ReadSeconds + "秒后可以同意。");
        Grid.SetRow(scroller, 0);
        grid.Children.Add(scroller);

        // 勾选项
        _check = new CheckBox { Content = PledgeTexts.CheckText,
            Margin = new Avalonia.Thickness(0, 10, 0, 6) };
        AutomationProperties.SetName(_check, PledgeTexts.CheckText);
        Grid.SetRow(_check, 1);
        grid.Children.Add(_check);

        // 倒计时提示
        var tip = new TextBlock { Text = "请阅读至少" + PledgeTexts.ReadSeconds + "秒后勾选并同意", FontSize = 11, Foreground = Brushes.Gray,
            Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        Grid.SetRow(tip, 2);
        grid.Children.Add(tip);

        // 同意按钮
        _btnAgree = new Button { Content = PledgeTexts.AgreeText + "（" + PledgeTexts.ReadSeconds + "秒）",
            IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        AutomationProperties.SetName(_btnAgree, PledgeTexts.AgreeText);
        _btnAgree.Click += OnAgreeClick;
        Grid.SetRow(_btnAgree, 3);
        grid.Children.Add(_btnAgree);

        Content = grid;

        // 打开后把焦点定到正文，屏幕阅读器立即开始朗读承诺书
        Opened += (_, _) => body.Focus();

        // 倒计时
        _timer = new Timer(_ =>
        {
            // Runs on a thread-pool thread every 1000 ms after a 1000 ms delay, so the button
            // unlocks on tick ReadSeconds, about ReadSeconds seconds after construction.
            _secondsLeft--;
            // UI controls may only be touched on the UI thread, so the change is posted; the
            // posted code reads the counter when it runs, not when it was queued.
            Dispatcher.UIThread.Post(() =>
            {
                if (_secondsLeft > 0)
                {
                    _btnAgree!.Content = PledgeTexts.AgreeText + "（" + _secondsLeft + "秒）";
                }
                else
                {
                    // Disposing stops further decrements; a tick already queued also lands in this
                    // branch and just reapplies the same state.
                    _timer?.Dispose();
                    _btnAgree!.Content = PledgeTexts.AgreeText;
                    _btnAgree.IsEnabled = true;
                    tip.Text = "可以同意了";
                }
            });
        }, null, 1000, 1000);
    }

    private void OnAgreeClick(object? sender, RoutedEventArgs e)
    {
        // Extra guard so a click cannot slip through before the countdown has enabled the button.
        if (_btnAgree?.IsEnabled == false) return;
        // IsChecked is a nullable bool, so only an explicit false blocks here.
        if (_check?.IsChecked == false)
        {
            var hint = new Window
            {
                Title = "提示",
                Width = 300,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Content = new TextBlock
                {
                    Text = "请先勾选「我已认真读完并理解上面的约定」",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(16)
                }
            };
            // The hint dialog is not awaited; returning leaves the pledge window open for another
            // try.
            hint.ShowDialog(this);
            return;
        }
        _timer?.Dispose();
        _ = MediaUploadService.ReportPledgeAsync(_type, "agree", true);
        // Any type other than "video" is stored as the image pledge.
        if (_type == "video") SettingsManager.Instance.VideoPledgeAccepted = true;
        else SettingsManager.Instance.ImagePledgeAccepted = true;
        // Saved before closing so acceptance is persisted before the callback continues the flow.
        SettingsManager.Instance.Save();
        Close();
        _onAgree?.Invoke();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Covers closing without agreeing; disposing again after an agree is harmless.
        _timer?.Dispose();
        base.OnClosed(e);
    }
}
