/*
 * Runs the main window of a forum client that serves several communities. It builds the
 * navigation, forum, thread and post views in code from the view model's collections. It moves
 * between three panels (home, thread list, thread detail) by toggling their visibility. A
 * community click selects a plugin and loads its forums, a forum click loads page 1 of its
 * threads, and a thread click loads its posts, records history and renders the detail view; GoBack
 * and OnRefresh follow the same chain based on which panel is visible. ShowHome, ShowThreadList
 * and ShowThreadDetail each clear and rebuild their panel from _currentFid and the view model's
 * current plugin, thread and lists. Replies, favorites, blocking, links, media upload and an
 * update check at startup are handled through dialogs that mostly report back through
 * StatusMessage or by inserting text into the reply box.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Styling;
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using ForumGuangChang.ViewModels;
using ForumGuangChang.Models;
using ForumGuangChang.Views;

namespace ForumGuangChang;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the shared state for the whole window: the selected plugin, forums, threads, the
    /// current thread and its posts, and the status text. It is also the DataContext, so XAML
    /// bindings read the same instance.
    /// </summary>
    private readonly MainViewModel _viewModel = new();
    /// <summary>
    /// An empty string means no forum is open. OnForumClick sets it and ShowHome clears it.
    /// ShowPostDialog, OnRefresh and LoadMoreThreads read it to decide which forum to post to or
    /// reload.
    /// </summary>
    private string _currentFid = "";
    /// <summary>
    /// Created on the first render of a thread's detail view and reused afterwards, so the meta
    /// label is wrapped only once.
    /// </summary>
    private Button? _btnFavThread;

    public MainWindow()
    {
        // Named controls such as navPanel and txtReply exist only after this call, so SetupUI must
        // run after it.
        InitializeComponent();
        DataContext = _viewModel;
        
        SetupUI();
        SetupShortcuts();
        // This async void call is not awaited, so the window finishes constructing while the
        // update request runs in the background.
        CheckWindowsUpdateAsync();
    }

    private void SetupUI()
    {
        // Each community button stores its plugin id in Tag, which OnCommunityClick reads back.
        foreach (var p in _viewModel.Communities)
        {
            var btn = new Button
            {
                Content = p.Name,
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = p.Id
            };
            AutomationProperties.SetName(btn, $"社区：{p.Name}");
            btn.Click += OnCommunityClick;
            // Inserting at Count - 2 keeps the last two existing children of navPanel at the
            // bottom. For example, with [A, B, X, Y] the first community goes to index 2 and the
            // next to index 3, so communities keep their collection order. navPanel must already
            // have at least two children, or the index is negative.
            navPanel.Children.Insert(navPanel.Children.Count - 2, btn);
        }

        btnLogin.Click += async (s, e) => await ShowLoginDialog();
        btnPost.Click += async (s, e) => await ShowPostDialog();
        btnRefresh.Click += async (s, e) => await OnRefresh();
        btnBack.Click += (s, e) => GoBack();
        btnLoadMoreThreads.Click += async (s, e) => await LoadMoreThreads();
        btnSendReply.Click += async (s, e) => await SendReply();
        btnSettings.Click += (s, e) => ShowSettings();
        btnProfile.Click += (s, e) => ShowProfile();
        btnHistoryNav.Click += (s, e) => ShowHistory();
        
        var btnFav = new Button
        {
            Content = "我的收藏",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Avalonia.Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetName(btnFav, "我的收藏按钮，查看收藏过的帖子和回复");
        btnFav.Click += (s, e) => ShowFavorites();
        // Count - 1 places the favorites button just before the final child, which is after the
        // communities added above.
        navPanel.Children.Insert(navPanel.Children.Count - 1, btnFav);

        // 添加资源按钮：插入链接、上传音频/视频/图片或录音
        var btnAttach = new Button
        {
            Content = "添加资源",
            FontSize = 12
        };
        AutomationProperties.SetName(btnAttach, "添加资源按钮，插入链接或上传音频、视频、图片到回复");
        btnAttach.Click += (s, e) => ShowReplyMediaMenu();
        // 将按钮放到输入框后面（回复框的父级是行容器）
        var replyRow = (Grid)txtReply.Parent!;
        // Appending an Auto column gives the new button index 2, assuming the grid already defines
        // columns 0 and 1 for its existing children.
        replyRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(btnAttach, 2);
        btnAttach.Margin = new Avalonia.Thickness(4, 0, 0, 0);
        replyRow.Children.Add(btnAttach);

        // IsLoading takes priority while it is true. When it turns false, the label falls back to
        // the latest StatusMessage, so a message set during loading appears only after loading
        // ends.
        _viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.StatusMessage))
                lblStatus.Text = _viewModel.StatusMessage;
            if (e.PropertyName == nameof(MainViewModel.IsLoading))
                lblStatus.Text = _viewModel.IsLoading ? "加载中..." : _viewModel.StatusMessage;
        };
    }

    private void SetupShortcuts()
    {
        // Matching uses equality on KeyModifiers, so Ctrl+Shift+N and similar combinations fall
        // through every branch. Async actions are discarded with _ =, so their exceptions are not
        // observed here.
        KeyDown += (s, e) =>
        {
            // F5 刷新；Esc 返回；Ctrl+N 发帖；Ctrl+R 回复；Ctrl+Enter 发送；Ctrl+F 我的收藏；Ctrl+E 收藏当前帖
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                _ = OnRefresh();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Esc is always marked handled, even on the home view where GoBack does nothing.
                GoBack();
            }
            else if (e.Key == Key.N && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                _ = ShowPostDialog();
            }
            else if (e.Key == Key.R && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                // Ctrl+R only moves focus to the reply box and does not send. The key is consumed
                // even when no thread is shown.
                if (threadDetailView.IsVisible && _viewModel.CurrentThread != null)
                {
                    txtReply.Focus();
                }
            }
            else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                if (threadDetailView.IsVisible)
                {
                    _ = SendReply();
                }
            }
            else if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                ShowFavorites();
            }
            else if (e.Key == Key.E && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                if (threadDetailView.IsVisible && _viewModel.CurrentThread != null)
                {
                    // Ctrl+E reuses the favorite button's click handler directly, with this window
                    // passed as the sender.
                    OnFavThreadClick(this, new RoutedEventArgs());
                }
            }
        };

        Opened += (s, e) =>
        {
            // Deferring to Opened means the tutorial dialog appears over the main window that is
            // already shown, rather than during construction.
            ShowTutorialIfNeeded();
        };
    }

    /// <summary>
    /// async void is used because this is an event handler. The home view is redrawn only after the
    /// plugin switch and the forum load have finished.
    /// </summary>
    private async void OnCommunityClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string pluginId)
        {
            _viewModel.SelectPlugin(pluginId);
            await _viewModel.LoadForumsAsync();
            ShowHome();
        }
    }

    private async Task ShowLoginDialog()
    {
        if (_viewModel.CurrentPlugin == null)
        {
            _viewModel.StatusMessage = "请先选择社区";
            return;
        }

        // Already being logged in ends the flow with a status message and no dialog. The login
        // dialog opens only for a logged-out session.
        var isLogin = await _viewModel.CurrentPlugin.IsLogin();
        if (isLogin)
        {
            _viewModel.StatusMessage = "已登录";
            return;
        }

        var dialog = new LoginDialog(_viewModel.CurrentPlugin);
        await dialog.ShowDialog(this);
        
        // Forums are reloaded after a successful login, because the forum list may differ once the
        // session is authenticated.
        if (dialog.IsSuccess)
        {
            _viewModel.StatusMessage = "登录成功";
            await _viewModel.LoadForumsAsync();
            ShowHome();
        }
    }

    private async Task ShowPostDialog()
    {
        if (_viewModel.CurrentPlugin == null)
        {
            _viewModel.StatusMessage = "请先选择社区";
            return;
        }

        var isLogin = await _viewModel.CurrentPlugin.IsLogin();
        if (!isLogin)
        {
            _viewModel.StatusMessage = "请先登录";
            // After the login dialog closes, the method returns without opening the post dialog,
            // so the user has to request posting again.
            await ShowLoginDialog();
            return;
        }

        var targetFid = _currentFid;
        // On the home view _currentFid is empty because ShowHome clears it. In that case the post
        // goes to the first loaded forum, Forums[0].
        if (string.IsNullOrEmpty(targetFid) && _viewModel.Forums.Count > 0)
        {
            targetFid = _viewModel.Forums[0].Fid;
        }
        if (string.IsNullOrEmpty(targetFid))
        {
            _viewModel.StatusMessage = "未找到可发帖的板块";
            return;
        }

        var dialog = new PostThreadWindow(_viewModel.CurrentPlugin, targetFid);
        await dialog.ShowDialog(this);
        
        if (dialog.IsSuccess)
        {
            _viewModel.StatusMessage = "发帖成功";
            // After a successful post, the window reloads page 1 of the open forum. From the home
            // view it only redraws home, since no forum is open.
            if (!string.IsNullOrEmpty(_currentFid))
            {
                await _viewModel.LoadThreadsAsync(_currentFid, 1);
                ShowThreadList();
            }
            else
            {
                ShowHome();
            }
        }
    }

    private void ShowHome()
    {
        homeView.IsVisible = true;
        threadListView.IsVisible = false;
        threadDetailView.IsVisible = false;
        btnBack.IsVisible = false;
        btnLoadMoreThreads.IsVisible = false;
        // Clearing this marks that no forum is open. This changes how ShowPostDialog picks a forum
        // and makes OnRefresh do nothing on home.
        _currentFid = "";

        lblForumTitle.Text = _viewModel.CurrentPlugin?.PluginName ?? "请选择社区";
        forumListPanel.Children.Clear();

        foreach (var forum in _viewModel.Forums)
        {
            var btn = new Button
            {
                Content = $"{forum.Name} ({forum.ThreadCount}帖)",
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = forum.Fid
            };
            // Each forum button carries its Fid in Tag for OnForumClick.
            btn.Click += OnForumClick;
            forumListPanel.Children.Add(btn);
        }
    }

    private async void OnForumClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string fid)
        {
            _currentFid = fid;
            await _viewModel.LoadThreadsAsync(fid, 1);
            ShowThreadList();
        }
    }

    private void ShowThreadList()
    {
        homeView.IsVisible = false;
        threadListView.IsVisible = true;
        threadDetailView.IsVisible = false;
        btnBack.IsVisible = true;

        lblThreadListTitle.Text = _viewModel.CurrentPlugin?.PluginName ?? "帖子列表";
        threadListPanel.Children.Clear();

        // Each iteration of foreach has its own thread variable, so each border's handler opens
        // its own Tid.
        foreach (var thread in _viewModel.Threads)
        {
            var border = new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Padding = new Avalonia.Thickness(8),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };

            var panel = new StackPanel();
            var lblTitle = new TextBlock
            {
                Text = (thread.IsTop ? "[置顶] " : "") + (thread.IsEssence ? "[精华] " : "") + thread.Title,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            var lblMeta = new TextBlock
            {
                Text = $"{thread.Author} · {thread.PostTime} · {thread.ReplyCount}回复 · {thread.ViewCount}浏览",
                FontSize = 11,
                Foreground = Brushes.Gray,
                Margin = new Avalonia.Thickness(0, 4, 0, 0)
            };

            panel.Children.Add(lblTitle);
            panel.Children.Add(lblMeta);
            border.Child = panel;

            border.PointerPressed += (s, e) =>
            {
                // The load is fire-and-forget. A pointer press on any part of the row starts it.
                _ = LoadThreadDetail(thread.Tid);
            };

            threadListPanel.Children.Add(border);
        }

        // The load-more button shows only when the current list has 20 or more threads, so a
        // shorter list is treated as the last page.
        btnLoadMoreThreads.IsVisible = _viewModel.Threads.Count >= 20;
    }

    private async Task LoadThreadDetail(string tid)
    {
        // History is written only when the load produced a thread and a plugin is selected.
        // ShowThreadDetail then returns early on a null thread, leaving the previous panel
        // visible.
        await _viewModel.LoadThreadDetailAsync(tid);
        // 记录浏览历史
        if (_viewModel.CurrentThread != null)
        {
            var p = _viewModel.CurrentPlugin;
            if (p != null)
                ForumGuangChang.Services.HistoryManager.Instance.AddHistory(tid, _viewModel.CurrentThread.Title,
                    _viewModel.CurrentThread.Author, p.PluginId);
        }
        ShowThreadDetail();
    }

    private void ShowThreadDetail()
    {
        // Without a current thread, nothing changes, including which panel is visible.
        if (_viewModel.CurrentThread == null) return;
        var blockManager = ForumGuangChang.Services.BlockManager.Instance;
        var plugin = _viewModel.CurrentPlugin;

        // 更新帖子收藏按钮状态
        UpdateThreadFavoriteButton();

        homeView.IsVisible = false;
        threadListView.IsVisible = false;
        threadDetailView.IsVisible = true;
        btnBack.IsVisible = true;

        lblThreadTitle.Text = _viewModel.CurrentThread.Title;
        lblThreadMeta.Text = $"{_viewModel.CurrentThread.Author} · {_viewModel.CurrentThread.PostTime} · {_viewModel.CurrentThread.ReplyCount}回复";

        postListPanel.Children.Clear();

        foreach (var post in _viewModel.Posts)
        {
            // Posts by blocked authors are skipped entirely, so re-rendering after a block hides
            // every post by that author in this thread.
            if (plugin != null && blockManager.IsBlocked(post.AuthorId, plugin.PluginId))
                continue;

            var border = new Border
            {
                Background = post.IsAuthor ? Brushes.LightYellow : Brushes.Transparent,
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Padding = new Avalonia.Thickness(12),
                Margin = new Avalonia.Thickness(0, 0, 0, 4)
            };

            var panel = new StackPanel();
            
            // 楼层信息及操作按钮
            var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var lblFloor = new TextBlock
            {
                Text = $"{(post.Floor == 0 ? "楼主" : $"{post.Floor}楼")} · {post.Author} · {post.PostTime}",
                FontSize = 12,
                Foreground = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerPanel.Children.Add(lblFloor);

            // The id and name are copied into locals so the click handler blocks this post's
            // author.
            var blockUid = post.AuthorId;
            var blockName = post.Author;

            // 屏蔽按钮
            if (plugin != null && !post.IsAuthor && !string.IsNullOrEmpty(post.AuthorId))
            {
                var btnBlock = new Button
                {
                    Content = "屏蔽TA",
                    FontSize = 11,
                    Margin = new Avalonia.Thickness(8, 0, 0, 0),
                    Padding = new Avalonia.Thickness(4, 2, 4, 2)
                };
                AutomationProperties.SetName(btnBlock, $"屏蔽用户 {post.Author}");
                btnBlock.Click += (s, e) =>
                {
                    blockManager.BlockUser(blockUid, blockName, plugin.PluginId);
                    _viewModel.StatusMessage = $"已屏蔽用户 {blockName}";
                    // The whole list is redrawn so the blocked author's posts disappear right
                    // away.
                    ShowThreadDetail();
                };
                headerPanel.Children.Add(btnBlock);
            }

            // 查看用户资料按钮
            if (plugin != null && !string.IsNullOrEmpty(post.AuthorId))
            {
                var btnProfile = new Button
                {
                    Content = "查看资料",
                    FontSize = 11,
                    Margin = new Avalonia.Thickness(4, 0, 0, 0),
                    Padding = new Avalonia.Thickness(4, 2, 4, 2),
                    Tag = post.AuthorId
                };
                AutomationProperties.SetName(btnProfile, $"查看用户 {post.Author} 资料");
                btnProfile.Click += (s, e) =>
                {
                    if (s is Button b && b.Tag is string uid)
                    {
                        // The profile dialog is not awaited, so this handler returns while the
                        // dialog is open.
                        new UserProfileWindow(plugin, uid).ShowDialog(this);
                    }
                };
                headerPanel.Children.Add(btnProfile);
            }

            if (plugin != null && !string.IsNullOrEmpty(post.Pid))
            {
                var postPid = post.Pid;
                var postAuthor = post.Author;
                var postFloor = post.Floor;
                var postContent = post.Content;
                // Favorite state is looked up per post using the plugin id, the "post" kind and
                // the post id. The button text and accessible name are set from it at render time.
                var isFav = ForumGuangChang.Services.FavoriteManager.Instance.IsFavorited(plugin.PluginId, "post", postPid);
                var btnFav = new Button
                {
                    Content = isFav ? "已收藏" : "收藏",
                    FontSize = 11,
                    Margin = new Avalonia.Thickness(4, 0, 0, 0),
                    Padding = new Avalonia.Thickness(4, 2, 4, 2)
                };
                AutomationProperties.SetName(btnFav, isFav ? "取消收藏此回复" : "收藏此回复");
                btnFav.Click += (s, e) =>
                {
                    // TogglePost returns true when the post was added and false when it was
                    // removed. The stored title combines the thread title with the floor number,
                    // and the excerpt is trimmed by PlainExcerpt.
                    var added = ForumGuangChang.Services.FavoriteManager.Instance.TogglePost(
                        plugin.PluginId,
                        _viewModel.CurrentThread?.Tid ?? "",
                        postPid,
                        (_viewModel.CurrentThread?.Title ?? "帖子") + $" · {postFloor}楼",
                        postAuthor,
                        PlainExcerpt(postContent),
                        postFloor);
                    _viewModel.StatusMessage = added ? $"已收藏{postFloor}楼的回复，可在左侧-我的收藏中查看" : "已取消收藏该回复";
                    // A full redraw of the post list is the only way the button labels change,
                    // since they are set only when the buttons are created.
                    ShowThreadDetail(); // 重新渲染按钮状态
                };
                headerPanel.Children.Add(btnFav);
            }

            // 链接/媒体按钮（如果本楼包含链接或媒体）
            {
                // Links are extracted once per render and captured by the click handler, so the
                // menu shows exactly what was counted on the button.
                var links = ForumGuangChang.Utils.ContentRenderer.ExtractLinks(post.Content, post.ContentFormat);
                if (links.Count > 0)
                {
                    var btnLinks = new Button
                    {
                        Content = $"链接/媒体({links.Count})",
                        FontSize = 11,
                        Margin = new Avalonia.Thickness(4, 0, 0, 0),
                        Padding = new Avalonia.Thickness(4, 2, 4, 2)
                    };
                    AutomationProperties.SetName(btnLinks, $"本楼包含{links.Count}个链接或媒体，点击选择播放或打开");
                    btnLinks.Click += (s, e) => ShowLinkMenu(links);
                    headerPanel.Children.Add(btnLinks);
                }
            }

            var lblContent = new TextBlock
            {
                Text = ForumGuangChang.Utils.ContentRenderer.ProcessContent(post.Content, post.ContentFormat),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };

            panel.Children.Add(headerPanel);
            panel.Children.Add(lblContent);
            // In the dark theme the 楼主 floor's light yellow takes dark text and the light theme's buttons.
            var darkOnYellow = post.IsAuthor && ActualThemeVariant == ThemeVariant.Dark;
            if (darkOnYellow) TextElement.SetForeground(panel, Brushes.Black);
            border.Child = darkOnYellow ? new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Light, Child = panel } : panel;

            // This name is on the border, so a screen reader announces the floor, author and time
            // for each post.
            AutomationProperties.SetName(border, $"{post.Floor}楼，作者{post.Author}，发布时间{post.PostTime}");

            postListPanel.Children.Add(border);
        }
    }

    private async Task LoadMoreThreads()
    {
        // This requests the page after CurrentPage for the open forum and then redraws the list
        // from whatever Threads holds after the load.
        await _viewModel.LoadThreadsAsync(_currentFid, _viewModel.CurrentPage + 1);
        ShowThreadList();
    }

    private async Task SendReply()
    {
        // A disabled send button means a reply is still being sent, so Ctrl+Enter does not send it
        // twice either.
        if (_viewModel.CurrentPlugin == null || _viewModel.CurrentThread == null || !btnSendReply.IsEnabled) return;
        
        // The text is trimmed, so input made only of whitespace sends nothing.
        var content = txtReply.Text?.Trim();
        if (string.IsNullOrEmpty(content)) return;

        // Disabling the button also blocks Ctrl+Enter, through the IsEnabled check above. The
        // finally block re-enables it whether the send succeeds or fails.
        btnSendReply.IsEnabled = false;
        try
        {
            await _viewModel.CurrentPlugin.ReplyThread(_viewModel.CurrentThread.Tid, content);
            // The box is cleared only after ReplyThread returns, so a failed send keeps the text
            // for another attempt.
            txtReply.Text = "";
            await _viewModel.LoadThreadDetailAsync(_viewModel.CurrentThread.Tid);
            ShowThreadDetail();
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = $"回复失败：{ex.Message}";
        }
        finally
        {
            btnSendReply.IsEnabled = true;
        }
    }

    /// <summary>
    /// ShowDialog is not awaited, so this method returns while the settings window is still open.
    /// </summary>
    private void ShowSettings()
    {
        var win = new SettingsWindow();
        win.ShowDialog(this);
    }

    private void ShowHistory()
    {
        var win = new HistoryWindow();
        win.ShowDialog(this);
    }

    private void ShowProfile()
    {
        if (_viewModel.CurrentPlugin == null)
        {
            _viewModel.StatusMessage = "请先选择社区";
            return;
        }
        // A missing CurrentUid is treated as not logged in.
        var uid = _viewModel.CurrentPlugin.CurrentUid;
        if (string.IsNullOrEmpty(uid))
        {
            _viewModel.StatusMessage = "请先登录";
            return;
        }
        var win = new UserProfileWindow(_viewModel.CurrentPlugin, uid);
        win.ShowDialog(this);
    }

    private async void ShowTutorialIfNeeded()
    {
        var settings = ForumGuangChang.Utils.SettingsManager.Instance;
        // Once ShowTutorial has been turned off and saved, the dialog never appears again.
        if (!settings.ShowTutorial) return;

        var dialog = new Window
        {
            Title = "快捷键说明",
            Width = 420,
            Height = 350,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 12 };
        
        panel.Children.Add(new TextBlock { Text = "快捷键说明", FontSize = 18, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        
        var lines = new[]
        {
            "F5 - 刷新当前页面",
            "Esc - 返回上一页",
            "Ctrl+N - 发表新帖",
            "Ctrl+R - 回复当前帖子",
            "Ctrl+Enter - 发送回复"
        };
        
        foreach (var line in lines)
        {
            panel.Children.Add(new TextBlock { Text = line, FontSize = 14, Margin = new Avalonia.Thickness(8, 0, 0, 0) });
        }
        
        panel.Children.Add(new TextBlock { Text = "注意：部分快捷键可能与读屏软件冲突，如需调整请在设置中查看。", FontSize = 12, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 8, 0, 0) });

        var chkDontShow = new CheckBox { Content = "下次不再显示此提示", IsChecked = false };
        AutomationProperties.SetName(chkDontShow, "下次不再显示此提示复选框");
        panel.Children.Add(chkDontShow);

        var btnOk = new Button { Content = "我知道了", HorizontalAlignment = HorizontalAlignment.Center, Width = 120 };
        AutomationProperties.SetName(btnOk, "我知道了按钮");
        btnOk.Click += (s, e) =>
        {
            // The setting is saved only when the box is checked. Closing the dialog another way
            // leaves it unchanged.
            if (chkDontShow.IsChecked == true)
            {
                settings.ShowTutorial = false;
                settings.Save();
            }
            dialog.Close();
        };
        panel.Children.Add(btnOk);

        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Back goes from detail to list and from list to home. ShowThreadList redraws from the threads
    /// already loaded and does not fetch them again. On home it does nothing.
    /// </summary>
    private void GoBack()
    {
        if (threadDetailView.IsVisible) ShowThreadList();
        else if (threadListView.IsVisible) ShowHome();
    }

    /// <summary>
    /// Refresh reloads the thread on the detail view and page 1 of the forum on the list view. It
    /// does nothing on home or when no forum is open.
    /// </summary>
    private async Task OnRefresh()
    {
        if (threadDetailView.IsVisible && _viewModel.CurrentThread != null)
        {
            await _viewModel.LoadThreadDetailAsync(_viewModel.CurrentThread.Tid);
            ShowThreadDetail();
        }
        else if (threadListView.IsVisible && !string.IsNullOrEmpty(_currentFid))
        {
            await _viewModel.LoadThreadsAsync(_currentFid, 1);
            ShowThreadList();
        }
    }

    private void UpdateThreadFavoriteButton()
    {
        var plugin = _viewModel.CurrentPlugin;
        var thread = _viewModel.CurrentThread;
        if (plugin == null || thread == null) return;

        var isFav = ForumGuangChang.Services.FavoriteManager.Instance.IsFavorited(plugin.PluginId, "thread", thread.Tid);

        // The button is created once. Checking the field stops lblThreadMeta from being taken out
        // of its grid and wrapped a second time.
        if (_btnFavThread == null)
        {
            _btnFavThread = new Button
            {
                FontSize = 12,
                Margin = new Avalonia.Thickness(8, 0, 0, 0),
                Padding = new Avalonia.Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            // If the meta label already sits in a StackPanel, the button is appended beside it.
            // Otherwise the parent is taken to be a Grid.
            if (lblThreadMeta.Parent is StackPanel parentStack)
            {
                parentStack.Children.Add(_btnFavThread);
            }
            else
            {
                var metaParent = (Grid)lblThreadMeta.Parent!;
                var row = Grid.GetRow(lblThreadMeta);
                var col = Grid.GetColumn(lblThreadMeta);
                // The label is removed from the grid first because a control can have only one
                // parent. The wrapper then takes over the label's row and column.
                metaParent.Children.Remove(lblThreadMeta);
                var wrap = new StackPanel { Orientation = Orientation.Horizontal };
                lblThreadMeta.VerticalAlignment = VerticalAlignment.Center;
                wrap.Children.Add(lblThreadMeta);
                wrap.Children.Add(_btnFavThread);
                Grid.SetRow(wrap, row);
                Grid.SetColumn(wrap, col);
                metaParent.Children.Add(wrap);
            }
        }

        _btnFavThread.Content = isFav ? "已收藏此帖" : "收藏此帖";
        AutomationProperties.SetName(_btnFavThread, isFav ? "取消收藏此帖" : "收藏此帖");
        // This method runs on every detail render. Removing the handler before adding it keeps
        // exactly one subscription, so one click toggles only once.
        _btnFavThread.Click -= OnFavThreadClick;
        _btnFavThread.Click += OnFavThreadClick;
    }

    private void OnFavThreadClick(object? sender, RoutedEventArgs e)
    {
        var plugin = _viewModel.CurrentPlugin;
        var thread = _viewModel.CurrentThread;
        if (plugin == null || thread == null) return;
        // ToggleThread returns true when the thread was added and false when it was removed. The
        // button label is then refreshed from the stored state.
        var added = ForumGuangChang.Services.FavoriteManager.Instance.ToggleThread(
            plugin.PluginId, thread.Tid, thread.Title, thread.Author);
        _viewModel.StatusMessage = added ? "已收藏此帖，可在左侧-我的收藏中查看" : "已取消收藏此帖";
        UpdateThreadFavoriteButton();
    }

    private void ShowFavorites()
    {
        var win = new FavoritesWindow();
        // The dialog is not awaited. Subscribing to Closed right after opening it still catches
        // the close, because the window cannot close before this line runs.
        win.ShowDialog(this);

        // 关闭后若选择了收藏项则跳转
        win.Closed += async (s, e) =>
        {
            if (win.SelectedToOpen is FavoriteItem fav)
            {
                var current = _viewModel.CurrentPlugin;
                // The community is switched only when the favorite belongs to another plugin or
                // none is selected. The thread is then loaded in that plugin.
                if (current == null || current.PluginId != fav.PluginId)
                {
                    await SwitchCommunity(fav.PluginId);
                }
                await LoadThreadDetail(fav.Tid);
            }
        };
    }

    /// <summary>
    /// This loads the new plugin's forums and shows home before a caller opens a thread, so Back
    /// from that thread lands on a fresh home view.
    /// </summary>
    private async Task SwitchCommunity(string pluginId)
    {
        _viewModel.SelectPlugin(pluginId);
        await _viewModel.LoadForumsAsync();
        ShowHome();
    }

    private void ShowLinkMenu(List<ForumGuangChang.Models.LinkItem> links)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(8) };
        panel.Children.Add(new TextBlock { Text = $"本楼包含 {links.Count} 个链接/媒体", FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 0, 0, 8) });
        var dlg = new Window { Title = "链接/媒体", Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ShowInTaskbar = false };
        foreach (var link in links)
        {
            // The label is chosen in a fixed order: audio, then video, then image, then plain
            // link. For example, an item flagged as both audio and video is labeled as audio.
            var label = link.IsAudio ? "播放音频" : link.IsVideo ? "播放视频" : link.IsImage ? "查看图片" : "打开链接";
            // The description is shown only when it adds something. For example, if it is empty or
            // equal to the URL, the button shows only the label.
            var extra = string.IsNullOrEmpty(link.Description) || link.Description == link.Url ? "" : "：" + link.Description;
            var b = new Button { Content = label + extra, Margin = new Avalonia.Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Stretch, Tag = link.Url };
            AutomationProperties.SetName(b, label + extra);
            b.Click += (s, e) =>
            {
                try
                {
                    var url = link.Url;
                    // Only absolute http or https URIs are handed to the shell. Any other scheme,
                    // or a relative address, produces a status message instead.
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                    }
                    else
                    {
                        _viewModel.StatusMessage = "打开失败：不支持的链接地址";
                    }
                }
                catch (Exception ex)
                {
                    _viewModel.StatusMessage = "打开失败：" + ex.Message;
                }
                // The menu closes after any click, whether the link opened, was rejected or
                // failed.
                dlg.Close();
            };
            panel.Children.Add(b);
        }
        dlg.ShowDialog(this);
    }

    /// <summary>回复框添加资源菜单：插入链接 / 上传音频 / 录音 / 上传视频 / 上传图片。</summary>
    private void ShowReplyMediaMenu()
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(8) };
        panel.Children.Add(new TextBlock { Text = "添加资源", FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 0, 0, 8) });
        var dlg = new Window { Title = "添加资源", Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ShowInTaskbar = false };

        // Each item closes the menu before running its action, so the next dialog opens over the
        // main window instead of over the menu.
        void Item(string label, Action act)
        {
            var b = new Button { Content = label, Margin = new Avalonia.Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Stretch };
            b.Click += (s, e) => { dlg.Close(); act(); };
            panel.Children.Add(b);
        }

        Item("插入链接", () => ShowReplyLinkInsert());
        Item("上传本地音频", () => ShowReplyUpload("audio"));
        // The recording window's callback inserts its result string into the reply box.
        Item("语音录音", () =>
        {
            // 打开录音窗口，完成后将结果插入回复框
            new ForumGuangChang.Views.RecordWindow(url => InsertToReply(url)).ShowDialog(this);
        });
        // Video and image uploads go through the pledge check first. Audio uploads go straight to
        // the file picker.
        Item("上传本地视频", async () => await ShowReplyPledgeThenUpload("video"));
        Item("上传本地图片", async () => await ShowReplyPledgeThenUpload("image"));

        dlg.ShowDialog(this);
    }

    /// <summary>回复框插入链接：URL + 可选显示文字</summary>
    private void ShowReplyLinkInsert()
    {
        var urlBox = new TextBox { Watermark = "请输入链接地址", MinWidth = 440, Margin = new Avalonia.Thickness(0, 8, 0, 4) };
        var descBox = new TextBox { Watermark = "请输入链接显示文字（可选）", MinWidth = 440 };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(8) };
        panel.Children.Add(urlBox);
        panel.Children.Add(descBox);
        var dlg = new Window { Title = "插入链接", Width = 500, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ShowInTaskbar = false };
        var btnInsert = new Button { Content = "插入", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        panel.Children.Add(btnInsert);
        btnInsert.Click += (s, e) =>
        {
            var url = urlBox.Text?.Trim() ?? "";
            var desc = descBox.Text?.Trim() ?? "";
            if (url.Length > 0)
            {
                // With display text the tag is [url=link]text[/url]; without it, [url]link[/url].
                // For example, a link "a" with text "b" becomes [url=a]b[/url].
                InsertToReply(desc.Length > 0 ? $"[url={url}]{desc}[/url]" : $"[url]{url}[/url]");
                // An empty link inserts nothing and leaves the dialog open.
                dlg.Close();
            }
        };
        dlg.ShowDialog(this);
    }

    /// <summary>回复框上传本地文件（用于发送框）。kind: audio / video / image</summary>
    private void ShowReplyUpload(string kind)
    {
        // The picker task is discarded, but PickReplyFileAsync catches its own errors and reports
        // them through StatusMessage.
        _ = PickReplyFileAsync(kind);
    }

    /// <summary>视频/图片上传前先展示承诺书。已同意过则直接上传。</summary>
    private async Task ShowReplyPledgeThenUpload(string type)
    {
        var settings = ForumGuangChang.Utils.SettingsManager.Instance;
        // Any type other than "video" reads the image pledge flag.
        var pledged = type == "video" ? settings.VideoPledgeAccepted : settings.ImagePledgeAccepted;
        if (pledged)
        {
            ShowReplyUpload(type);
            return;
        }
        // When the pledge has not been accepted yet, the upload is started through the dialog's
        // callback rather than here.
        await new ForumGuangChang.Views.PledgeDialogWindow(type, () => ShowReplyUpload(type)).ShowDialog(this);
    }

    private async Task PickReplyFileAsync(string kind)
    {
        try
        {
            Avalonia.Platform.Storage.FilePickerFileType[] types;
            // An unrecognized kind uses the audio filter, as do the picker title and the upload
            // window.
            switch (kind)
            {
                case "video":
                    types = new[] { new Avalonia.Platform.Storage.FilePickerFileType("视频文件") { Patterns = new[] { "*.mp4", "*.3gp", "*.webm", "*.mov", "*.mkv", "*.avi", "*.flv", "*.m4v", "*.wmv" } } };
                    break;
                case "image":
                    types = new[] { new Avalonia.Platform.Storage.FilePickerFileType("图片文件") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.bmp" } } };
                    break;
                default:
                    types = new[] { new Avalonia.Platform.Storage.FilePickerFileType("音频文件") { Patterns = new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.ogg", "*.flac", "*.amr", "*.opus" } } };
                    break;
            }
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = kind == "video" ? "选择要上传的视频" : kind == "image" ? "选择要上传的图片" : "选择要上传的音频",
                AllowMultiple = false,
                FileTypeFilter = types
            });
            // Cancelling the picker returns an empty list, and the method ends silently.
            if (files.Count == 0) return;
            var path = files[0].Path.LocalPath;
            // A file with no local path, such as one from a non-file storage provider, or a path
            // that no longer exists is skipped without a message.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            // 打开上传窗口，上传完成后插入内容
            await new ForumGuangChang.Views.MediaUploadWindow(kind, path, url => InsertToReply(url)).ShowDialog(this);
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = "选择文件失败：" + ex.Message;
        }
    }

    private void InsertToReply(string text)
    {
        // Text is appended with no separator, so two inserts in a row run together.
        txtReply.Text = string.IsNullOrEmpty(txtReply.Text) ? text : txtReply.Text + text;
        // 焦点回指回复框，便于读屏用户立即确认并继续编辑；光标置末尾
        txtReply.Focus();
        // The caret is placed after all the text, including anything that was already in the box.
        txtReply.CaretIndex = (txtReply.Text ?? "").Length;
    }

    /// <summary>
    /// Builds the short excerpt stored with a favorited post.
    /// </summary>
    private static string PlainExcerpt(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // 去掉BBCode [tag] 和 <html>
        var t = System.Text.RegularExpressions.Regex.Replace(raw, @"<[^>]*>", " ");
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\[[^\]]*\]", " ");
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim();
        // Text longer than 60 characters is cut to 60 UTF-16 units and an ellipsis is added, so an
        // excerpt is at most 61 characters.
        return t.Length <= 60 ? t : t.Substring(0, 60) + "…";
    }

    /// <summary>
    /// 启动时后台检查 Windows 端最新版本。
    /// 服务器返回 { "versionName": "2.0.1", "updateLog": "修复了..." }
    /// 若版本与当前不同则弹窗提示，用户可跳转下载页。
    /// </summary>
    private async void CheckWindowsUpdateAsync()
    {
        try
        {
            using var http = new HttpClient();
            // A 10-second timeout keeps a slow server from holding this background task open for
            // long.
            http.Timeout = TimeSpan.FromSeconds(10);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ForumGuangChang-Windows/2.0.0");
            // The file name is appended directly to AppServerUrl, so that setting must already end
            // with a path separator.
            var resp = await http.GetStringAsync(ForumGuangChang.Utils.SettingsManager.Instance.AppServerUrl + "download/windows-update.json");
            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;
            if (!root.TryGetProperty("versionName", out var vnEl)) return;
            var serverVer = vnEl.GetString() ?? "";
            // Any version string that differs from the built-in literal triggers the prompt,
            // whether it is higher or lower. A missing or empty versionName shows nothing.
            if (string.IsNullOrEmpty(serverVer) || serverVer == "2.0.0") return;
            // The update log is optional. When it is absent, only the headline and the buttons
            // appear.
            var log = root.TryGetProperty("updateLog", out var ulEl) ? ulEl.GetString() ?? "" : "";

            var panel = new StackPanel { Margin = new Avalonia.Thickness(12) };
            panel.Children.Add(new TextBlock { Text = $"发现新版本 {serverVer}，建议更新。", FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 8) });
            if (!string.IsNullOrEmpty(log))
                panel.Children.Add(new TextBlock { Text = log, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Avalonia.Thickness(0, 0, 0, 8) });

            var btnGo = new Button { Content = "去官网下载新版本", MinWidth = 140, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
            var btnLater = new Button { Content = "以后再说", MinWidth = 90 };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(btnGo); row.Children.Add(btnLater);
            panel.Children.Add(row);

            var dlg = new Window { Title = "版本更新", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ShowInTaskbar = false };

            btnGo.Click += (s, e) =>
            {
                // A failure to launch the browser is ignored, and the dialog still closes.
                try { Process.Start(new ProcessStartInfo { FileName = "https://updates.example/", UseShellExecute = true }); } catch { }
                dlg.Close();
            };
            btnLater.Click += (s, e) => dlg.Close();
            // The dialog is not awaited. This task ends once the prompt is shown.
            dlg.ShowDialog(this);
        }
        catch { /* 网络或解析失败不影响使用 */ }
    }
}
