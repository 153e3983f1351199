/*
 * Shows one forum user's profile, fetched through a plugin, and opens modal dialogs for that
 * user's lists. The plugin-and-uid constructor starts the profile load and then wires the button
 * handlers. The thread, post and follow handlers rely on the shared _profile field set by that
 * load and return early while it is still null. Button visibility follows the plugin's capability
 * flags. Thread and post results go through one code-built list dialog, while the friends and fans
 * dialogs show fixed text only.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ForumGuangChang.Services;
using ForumGuangChang.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ForumGuangChang.Views;

public partial class UserProfileWindow : Window
{
    /// <summary>
    /// Set only by the two-argument constructor; the parameterless constructor leaves the plugin
    /// null and wires no handlers.
    /// </summary>
    private IForumPlugin? _plugin;
    private string _uid = "";
    /// <summary>
    /// Stays null until a fetch succeeds, and stays null for good if the plugin returns null.
    /// </summary>
    private UserProfile? _profile;

    public UserProfileWindow()
    {
        InitializeComponent();
    }

    public UserProfileWindow(IForumPlugin plugin, string uid)
    {
        InitializeComponent();
        _plugin = plugin;
        _uid = uid;
        // The load is not awaited. It runs up to its first await and then returns, so SetupEvents
        // wires the buttons while the fetch is still pending. A click in that gap finds _profile
        // null and does nothing.
        LoadProfileAsync();
        SetupEvents();
    }

    private void SetupEvents()
    {
        btnClose.Click += (s, e) => Close();

        btnUserThreads.Click += async (s, e) => await ShowUserThreads();
        btnUserPosts.Click += async (s, e) => await ShowUserPosts();
        btnFollow.Click += async (s, e) => await ToggleFollow();
        btnFriends.Click += async (s, e) => await ShowFriends();
        btnFans.Click += async (s, e) => await ShowFans();
    }

    private async void LoadProfileAsync()
    {
        try
        {
            // A thrown exception lands in the catch below and is shown in the username label. A
            // null result shows an error text and leaves all other labels and the button states
            // unset.
            _profile = await _plugin!.GetUserProfile(_uid);
            if (_profile == null)
            {
                lblUsername.Text = "获取用户信息失败";
                return;
            }

            lblUsername.Text = _profile.Username;
            lblGroup.Text = _profile.GroupName;
            lblSign.Text = _profile.Sign;
            lblThreads.Text = _profile.Threads.ToString();
            lblPosts.Text = _profile.Posts.ToString();
            lblCredits.Text = _profile.Credits.ToString();
            lblRegDate.Text = _profile.RegDate;
            lblLastActive.Text = _profile.LastActive;

            if (_profile.IsOnline)
            {
                lblOnlineStatus.Text = "在线";
                lblOnlineStatus.Foreground = Brushes.Green;
            }
            else
            {
                lblOnlineStatus.Text = "离线";
                lblOnlineStatus.Foreground = Brushes.Gray;
            }

            // These flags are applied only after a successful load. Until then each button keeps
            // whatever visibility the markup gives it.
            btnUserThreads.IsVisible = _plugin.SupportsUserThreads;
            btnUserPosts.IsVisible = _plugin.SupportsUserPosts;
            btnFollow.IsVisible = _plugin.SupportsFollow;
            btnFriends.IsVisible = _plugin.SupportsFriends;
            btnFans.IsVisible = _plugin.SupportsFans;

            // The caption is changed only for a followed user, and only when the plugin supports
            // following. Otherwise the button keeps its initial content.
            if (_plugin.SupportsFollow && _profile.IsFollowing)
            {
                btnFollow.Content = "已关注";
            }
        }
        catch (Exception ex)
        {
            lblUsername.Text = "加载失败：" + ex.Message;
        }
    }

    private async Task ShowUserThreads()
    {
        if (_profile == null) return;
        // Only the first page is requested. A failed fetch is shown in the username label, as a
        // failed profile load is.
        try
        {
            var threads = await _plugin!.GetUserThreads(_uid, 1);
            ShowThreadListDialog("发表的主题", threads);
        }
        catch (Exception ex)
        {
            lblUsername.Text = "加载失败：" + ex.Message;
        }
    }

    private async Task ShowUserPosts()
    {
        // Same pattern as ShowUserThreads: the first page only, with errors written to the
        // username label.
        if (_profile == null) return;
        try
        {
            var posts = await _plugin!.GetUserPosts(_uid, 1);
            ShowThreadListDialog("参与的主题", posts);
        }
        catch (Exception ex)
        {
            lblUsername.Text = "加载失败：" + ex.Message;
        }
    }

    private async Task ToggleFollow()
    {
        if (_profile == null) return;
        // Only the in-memory flag and the caption change here. No plugin call is made, so a reload
        // of the window shows the fetched state again.
        _profile.IsFollowing = !_profile.IsFollowing;
        btnFollow.Content = _profile.IsFollowing ? "已关注" : "关注";
    }

    /// <summary>
    /// Unlike the list handlers, this needs no loaded profile and no plugin. It awaits the modal
    /// dialog until it closes.
    /// </summary>
    private async Task ShowFriends()
    {
        var dialog = new Window
        {
            Title = "好友列表",
            Width = 400,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBlock
            {
                Text = "好友列表功能需要社区API支持",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        await dialog.ShowDialog(this);
    }

    private async Task ShowFans()
    {
        var dialog = new Window
        {
            Title = "粉丝列表",
            Width = 400,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBlock
            {
                Text = "粉丝列表功能需要社区API支持",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Builds the dialog in code: a padded stack holding a scrolling list and a close button. An
    /// empty list shows one grey placeholder line instead of items.
    /// </summary>
    private void ShowThreadListDialog(string title, List<ThreadItem> threads)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 600,
            Height = 450,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var mainPanel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };

        var scrollViewer = new ScrollViewer();
        var contentPanel = new StackPanel { Spacing = 4 };

        if (threads.Count == 0)
        {
            contentPanel.Children.Add(new TextBlock
            {
                Text = "暂无内容",
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0)
            });
        }
        else
        {
            foreach (var thread in threads)
            {
                // Each item gets a bottom-only border line, so consecutive items read as separated
                // rows.
                var border = new Border
                {
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(8),
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
                };

                var itemPanel = new StackPanel();
                itemPanel.Children.Add(new TextBlock
                {
                    Text = thread.Title,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap
                });
                // The metadata line joins three fields with middle dots. For example, author Ann,
                // time 10:00 and 3 replies gives "Ann · 10:00 · 3回复".
                itemPanel.Children.Add(new TextBlock
                {
                    Text = $"{thread.Author} · {thread.PostTime} · {thread.ReplyCount}回复",
                    FontSize = 11,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 4, 0, 0)
                });

                border.Child = itemPanel;
                contentPanel.Children.Add(border);
            }
        }

        scrollViewer.Content = contentPanel;
        mainPanel.Children.Add(scrollViewer);

        var closeButton = new Button
        {
            Content = "关闭",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Gives screen readers a name for the button beyond its visible caption.
        Avalonia.Automation.AutomationProperties.SetName(closeButton, "关闭按钮");
        closeButton.Click += (s, e) => dialog.Close();
        mainPanel.Children.Add(closeButton);

        dialog.Content = mainPanel;
        // The dialog is not awaited, so this method returns while the dialog is still open. The
        // caller's await therefore completes as soon as the fetch finishes.
        dialog.ShowDialog(this);
    }
}
