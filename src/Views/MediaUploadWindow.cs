/*
 * Shows a dialog that uploads one local media file as soon as it is built and then lets the user
 * wrap the returned link in a forum tag. The constructor builds the controls and then starts
 * RunUploadAsync without awaiting it. Progress reports and results are posted to the UI thread,
 * and the description box and insert button are enabled only after a successful upload sets
 * _resultUrl. OnInsertClick hands the tag to the caller's callback and closes the window. OnClosed
 * cancels the shared token so that an upload still running stops.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ForumGuangChang.Services;

namespace ForumGuangChang.Views;

/// <summary>
/// 媒体上传弹窗：自动选视频/音频文件后打开，上传进度条 + 视频生成进度条，成功后生成链接 + 描述输入框 + 插入按钮
/// </summary>
public class MediaUploadWindow : Window
{
    private readonly string _kind;       // "video" | "audio"
    private readonly string _filePath;
    private readonly Action<string> _onInsert;

    private TextBlock _status = null!;
    private ProgressBar _progressBar = null!;
    private TextBox _txtDesc = null!;
    private Button _btnInsert = null!;
    /// <summary>
    /// The token passed to the upload is cancelled only in OnClosed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Stays empty until an upload succeeds, and OnInsertClick relies on that as its guard.
    /// </summary>
    private string _resultUrl = "";

    private MediaUploadWindow() { }

    /// <param name="kind">"video" / "audio"</param>
    /// <param name="filePath">要上传的本地文件路径</param>
    /// <param name="onInsert">上传成功后的回调，参数为插入到编辑框的完整标签字符串</param>
    public MediaUploadWindow(string kind, string filePath, Action<string> onInsert) : this()
    {
        _kind = kind;
        _filePath = filePath;
        _onInsert = onInsert;
        // BuildUi must come before the upload starts, because the progress callback writes to
        // these controls.
        BuildUi();
        _ = RunUploadAsync();
    }

    private void BuildUi()
    {
        // Any kind other than "video" or "image" falls through to the audio label.
        var kindName = _kind switch { "video" => "视频", "image" => "图片", _ => "音频" };
        Title = $"上传{kindName}";
        Width = 520;
        Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var panel = new StackPanel { Margin = new Thickness(16) };

        _status = new TextBlock
        {
            Text = $"正在上传{kindName}... 0%",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 18,
            Margin = new Thickness(0, 0, 0, 12)
        };

        _txtDesc = new TextBox
        {
            Watermark = "描述（可选，将显示在插入的内容旁）",
            IsEnabled = false,
            Margin = new Thickness(0, 0, 0, 12)
        };

        _btnInsert = new Button
        {
            Content = $"插入{kindName}",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _btnInsert.Click += OnInsertClick;

        panel.Children.Add(_status);
        panel.Children.Add(_progressBar);
        panel.Children.Add(_txtDesc);
        panel.Children.Add(_btnInsert);

        Content = panel;
    }

    // ===================== 上传逻辑 =====================

    private async System.Threading.Tasks.Task RunUploadAsync()
    {
        var kindName = _kind switch { "video" => "视频", "image" => "图片", _ => "音频" };

        try
        {
            // This runs synchronously before the first await, so it touches the controls directly
            // instead of posting.
            SetStatus($"正在上传{kindName}... 0%", 0);

            var (success, resultUrl, error) = await MediaUploadService.UploadFileAsync(
                _filePath,
                _kind,
                (pct) =>
                {
                    // The callback may be invoked off the UI thread, so control updates are
                    // marshalled through Dispatcher.
                    Dispatcher.UIThread.Post(() =>
                    {
                        _progressBar.Value = pct;
                        // 100% 表示文件已上传完毕，但后端生成链接需要时间
                        if (pct >= 100 && _kind == "video")
                            _status.Text = $"系统正在生成链接，请稍后...";
                        else
                            _status.Text = $"正在上传{kindName}... {pct}%";
                    });
                },
                _cts.Token);

            // On failure the insert button stays disabled and the bar resets to 0, so the user can
            // only close the window.
            if (!success)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _status.Text = $"上传失败：{error}";
                    _progressBar.Value = 0;
                });
                return;
            }

            _resultUrl = resultUrl;

            Dispatcher.UIThread.Post(() =>
            {
                _status.Text = $"{kindName}链接已生成：\n{_resultUrl}";
                _progressBar.Value = 100;
                _txtDesc.IsEnabled = true;
                _btnInsert.IsEnabled = true;
                _txtDesc.Focus();
            });
        }
        catch (OperationCanceledException)
        {
            // 用户关闭窗口，不处理
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _status.Text = $"上传失败：{ex.Message}";
            });
        }
    }

    private void SetStatus(string text, double progress)
    {
        _status.Text = text;
        _progressBar.Value = progress;
    }

    // ===================== 插入按钮 =====================

    private void OnInsertClick(object? sender, RoutedEventArgs e)
    {
        // Skips the click if no upload has succeeded yet.
        if (string.IsNullOrEmpty(_resultUrl))
            return;

        var desc = _txtDesc?.Text?.Trim() ?? "";
        var kindName = _kind switch { "video" => "视频", "image" => "图片", _ => "音频" };

        // 有描述用描述，没描述用默认文案
        if (string.IsNullOrEmpty(desc))
            desc = $"我的{kindName}";

        // 根据类型生成对应的 GCML 标签
        var tag = _kind switch
        {
            "video" => $"[video]{_resultUrl}|{desc}[/video]",
            "image" => $"[img]{_resultUrl}[/img]\n{desc}",
            _       => $"[audio]{_resultUrl}|{desc}[/audio]"
        };

        _onInsert(tag);
        // The window closes right after the callback, so no second insert can happen from it.
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelling here is what stops an upload that is still running when the user closes the
        // dialog.
        _cts.Cancel();
        base.OnClosed(e);
    }
}
