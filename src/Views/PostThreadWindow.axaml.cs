/*
 * Composes and submits a new forum thread made of a title, content and tag. Each insert button
 * adds text to the content box at the caret through InsertAtCursor: the link dialog builds url
 * markup itself, while the upload and record windows receive InsertAtCursor as a callback. Video
 * and image picking first goes through a one-time pledge dialog unless the settings already record
 * it as accepted. DoPost validates the fields, sends them through the plugin for the stored forum
 * id, and sets IsSuccess before closing once the plugin reports success.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ForumGuangChang.Services;
using System;
using System.IO;
using System.Threading.Tasks;


namespace ForumGuangChang.Views;

public partial class PostThreadWindow : Window
{
    private IForumPlugin? _plugin;
    private string _fid = "";

    /// <summary>
    /// Only builds the UI and attaches no button handlers, so posting works only through the
    /// constructor that takes a plugin and forum id.
    /// </summary>
    public PostThreadWindow()
    {
        InitializeComponent();
    }

    public PostThreadWindow(IForumPlugin plugin, string fid)
    {
        InitializeComponent();
        _plugin = plugin;
        _fid = fid;
        btnPost.Click += async (s, e) => { await DoPost(); };
        btnCancel.Click += (s, e) => { Close(); };
        btnInsLink.Click += (s, e) => ShowLinkInsert();
        btnInsAudio.Click += (s, e) => PickLocalFile("audio");
        btnInsRecord.Click += (s, e) => ShowRecordWindow();
        btnInsVideo.Click += async (s, e) => await ShowPledgeThenPick("video");
        btnInsImage.Click += async (s, e) => await ShowPledgeThenPick("image");
    }

    //支持以[url]链接[/url]形式插入外部链接
    private void ShowLinkInsert()
    {
        var urlBox = new TextBox { Watermark = "请输入链接地址", MinWidth = 480, Margin = new Avalonia.Thickness(0,8,0,4) };
        var descBox = new TextBox { Watermark = "请输入链接显示文字（可选）", MinWidth = 480 };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(8) };
        panel.Children.Add(urlBox);
        panel.Children.Add(descBox);

        var dlg = new Window
        {
            Title = "插入链接", Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ShowInTaskbar = false,
        };

        var btnIns = new Button { Content = "插入", MinWidth = 80, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0,12,0,0) };
        panel.Children.Add(btnIns);
        btnIns.Click += (s2, e2) =>
        {
            var url = urlBox.Text?.Trim() ?? "";
            var desc = descBox.Text?.Trim() ?? "";
            if (url.Length == 0) return;
            // With url "x" and text "y" this gives "[url=x]y[/url]"; with no text it gives
            // "[url]x[/url]". An empty url makes the click do nothing and leaves the dialog open.
            var text = desc.Length > 0 ? $"[url={url}]{desc}[/url]" : "[url]" + url + "[/url]";
            InsertAtCursor(text);
            dlg.Close();
        };
        // The dialog task is not awaited, so this method returns while the dialog is still open.
        dlg.ShowDialog(this);
    }

    private void PickLocalFile(string kind)
    {
        // Any kind other than "video" or "image" gets the audio filter.
        FilePickerFileType[] filters = kind switch
        {
            "video" => new[] { new FilePickerFileType("视频文件") { Patterns = new[] { "*.mp4", "*.3gp", "*.webm", "*.mov", "*.mkv", "*.avi", "*.flv", "*.m4v", "*.wmv" } } },
            "image" => new[] { new FilePickerFileType("图片文件") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.bmp" } } },
            _       => new[] { new FilePickerFileType("音频文件") { Patterns = new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.ogg", "*.flac", "*.amr", "*.opus" } } },
        };
        // Not awaited; PickAndUploadAsync catches its own exceptions and shows them in lblError.
        PickAndUploadAsync(kind, filters);
    }

    private async Task ShowPledgeThenPick(string type)
    {
        var settings = Utils.SettingsManager.Instance;
        // Video has its own accepted flag, and every other type reads the image flag.
        bool accepted = type == "video" ? settings.VideoPledgeAccepted : settings.ImagePledgeAccepted;
        if (accepted)
        {
            PickLocalFile(type);
            return;
        }
        var dlg = new PledgeDialogWindow(type, () => PickLocalFile(type));
        await dlg.ShowDialog(this);
    }

    private async Task PickAndUploadAsync(string kind, Avalonia.Platform.Storage.FilePickerFileType[] filters)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = kind == "video" ? "选择要上传的视频" : (kind == "image" ? "选择要上传的图片" : "选择要上传的音频"),
                AllowMultiple = false,
                FileTypeFilter = filters,
            });
            // A cancelled picker returns no files.
            if (files.Count == 0) return;
            var path = files[0].Path.LocalPath;
            // Skips entries with no local path or a file that no longer exists on disk.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var dlg = new MediaUploadWindow(kind, path, InsertAtCursor);
            await dlg.ShowDialog(this);
        }
        catch (Exception ex)
        {
            lblError.Text = "选择文件失败：" + ex.Message;
        }
    }

    private void ShowRecordWindow()
    {
        var dlg = new RecordWindow(InsertAtCursor);
        _ = dlg.ShowDialog(this);
    }

    private void InsertAtCursor(string text)
    {
        // For content "ab" with the caret at 1, inserting "X" gives "aXb" and moves the caret to
        // 2, just after the insert.
        var pos = txtContent.CaretIndex;
        var current = txtContent.Text ?? "";
        if (pos >= 0 && pos <= current.Length)
        {
            txtContent.Text = current.Insert(pos, text);
            txtContent.CaretIndex = pos + text.Length;
        }
        else
        {
            // When the caret is out of range, the text is appended on a new line: "ab" becomes
            // "ab\nX". No newline is added if the content is empty or already ends with one.
            txtContent.Text = current + (current.Length > 0 && !current.EndsWith("\n") ? "\n" : "") + text;
        }
        txtContent.Focus();
    }

    private async Task DoPost()
    {
        // The trimmed values are what gets sent. An empty tag is allowed, but the title and
        // content are not.
        var title = txtTitle.Text?.Trim();
        var content = txtContent.Text?.Trim();
        var tag = txtTag.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(title))
        {
            lblError.Text = "请输入标题";
            return;
        }
        if (string.IsNullOrEmpty(content))
        {
            lblError.Text = "请输入内容";
            return;
        }

        // The button stays disabled while the request is pending, so a second click cannot post
        // the thread twice.
        btnPost.IsEnabled = false;
        try
        {
            var success = await _plugin!.PostThread(_fid, title, content, tag);
            if (success)
            {
                // Set before Close so that code holding the window can see, after it closes, that
                // the post went through.
                IsSuccess = true;
                Close();
            }
            else
            {
                lblError.Text = "发帖失败";
            }
        }
        catch (Exception ex)
        {
            lblError.Text = "发帖失败：" + ex.Message;
        }
        finally
        {
            // Runs on every outcome, so after a failure or an exception the user can retry.
            btnPost.IsEnabled = true;
        }
    }

    public bool IsSuccess { get; private set; }
}
