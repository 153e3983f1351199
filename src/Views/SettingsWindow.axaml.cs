/*
 * Code-behind for a settings window that binds a dark-mode toggle to the shared settings store and
 * wires buttons that open update, blocklist, about and version-history dialogs, all built in code.
 * On construction it copies the saved dark-mode value into the toggle and only then attaches the
 * event handlers. The update check and the version history each fetch a JSON file from the
 * settings' AppServerUrl with a 10-second timeout, and report progress and failures through the
 * lblStatus text. The blocklist dialog reads and edits entries through the shared block manager.
 * Each dialog opens modally over this window, except the version-detail dialog, which opens over
 * the history dialog.
 */
#pragma warning disable NS1004
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ForumGuangChang.Services;
using ForumGuangChang.Utils;

namespace ForumGuangChang.Views;

public partial class SettingsWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Shared settings singleton. The toggle reads and writes DarkMode on it, and both network
    /// methods build their request URLs from its AppServerUrl.
    /// </summary>
    private SettingsManager _settings = SettingsManager.Instance;
    /// <summary>
    /// Shared block manager singleton. ShowBlocklist queries it for the current list and changes it
    /// through unblock and clear calls.
    /// </summary>
    private BlockManager _blockManager = BlockManager.Instance;

    public SettingsWindow()
    {
        // InitializeComponent must run first so the named controls exist. LoadSettings runs before
        // SetupEvents so that setting the toggle's initial state does not raise IsCheckedChanged,
        // which would save the settings and write a status message as the window opens.
        InitializeComponent();
        LoadSettings();
        SetupEvents();
    }

    private void LoadSettings()
    {
        toggleDarkMode.IsChecked = _settings.DarkMode;
    }

    private void SetupEvents()
    {
        // 深色模式
        toggleDarkMode.IsCheckedChanged += (s, e) =>
        {
            // A null IsChecked, the indeterminate state, is stored as dark mode on. Each change is
            // saved at once, and the status text says it only takes effect after a restart.
            _settings.DarkMode = toggleDarkMode.IsChecked ?? true;
            _settings.Save();
            lblStatus.Text = "深色模式已" + (_settings.DarkMode ? "开启" : "关闭") + "，重启后生效";
        };

        // The async lambdas await the network methods. Those methods catch their own exceptions
        // and turn them into status text, so nothing escapes into the event handler.
        btnCheckUpdate.Click += async (s, e) => await CheckUpdate();
        btnManageBlocklist.Click += (s, e) => ShowBlocklist();
        btnAbout.Click += (s, e) => ShowAbout();
        btnVersionHistory.Click += async (s, e) => await ShowVersionHistory();
        btnBack.Click += (s, e) => Close();
    }

    private async Task CheckUpdate()
    {
        lblStatus.Text = "正在检查更新...";
        try
        {
            // Windows 直接从服务器下载
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            // The file name is appended directly to AppServerUrl, so that URL must already end
            // with a path separator. GetStringAsync throws on a non-success status, and the
            // 10-second timeout also throws; both end in the outer catch.
            var json = await client.GetStringAsync(_settings.AppServerUrl + "update-windows.json");
            var data = System.Text.Json.JsonSerializer.Deserialize<WindowsUpdateData>(json);

            // Deserialize returns null only when the JSON body is the literal null. Malformed JSON
            // throws instead and is reported by the catch block.
            if (data == null)
            {
                lblStatus.Text = "检查更新失败，无法解析服务器数据";
                return;
            }

            var current = GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            var currentParts = current.Split('.');
            var latestParts = data.Version.Split('.');
            bool hasNewVersion = false;

            // 逐段比较版本号
            var maxLen = Math.Min(currentParts.Length, latestParts.Length);
            for (int i = 0; i < maxLen; i++)
            {
                if (int.TryParse(latestParts[i], out var latest) &&
                    int.TryParse(currentParts[i], out var cur))
                {
                    if (latest > cur)
                    {
                        hasNewVersion = true;
                        break;
                    }
                    // An older server version ends the loop with hasNewVersion still false.
                    if (latest < cur)
                        break; // 不需要更新
                }
            }

            if (hasNewVersion)
            {
                lblStatus.Text = "发现新版本：" + data.Version;

                // The dialog is centred on the settings window, and both of its buttons close it.
                var dialog = new Window
                {
                    Title = "发现新版本",
                    Width = 420,
                    Height = 300,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var panel = new StackPanel
                {
                    Margin = new Avalonia.Thickness(20),
                    Spacing = 12
                };

                panel.Children.Add(new TextBlock
                {
                    Text = "发现新版本：" + data.Version,
                    FontSize = 18,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                });

                panel.Children.Add(new TextBlock
                {
                    Text = "发布日期：" + data.ReleaseDate,
                    FontSize = 13,
                    Foreground = Brushes.Gray
                });

                panel.Children.Add(new TextBlock
                {
                    Text = "更新内容：" + data.UpdateMessage,
                    FontSize = 14,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });

                var downloadBtn = new Button
                {
                    Content = "立即下载",
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
                };
                Avalonia.Automation.AutomationProperties.SetName(downloadBtn, "立即下载按钮");
                downloadBtn.Click += (s, e) =>
                {
                    // Only an absolute https URI is passed to the shell. UseShellExecute makes the
                    // OS open it with the default handler for that scheme. Any other value shows
                    // an error in the settings window's status line. The dialog closes in every
                    // branch.
                    if (Uri.TryCreate(data.DownloadUrl, UriKind.Absolute, out var downloadUri) &&
                        downloadUri.Scheme == Uri.UriSchemeHttps)
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = downloadUri.AbsoluteUri,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex)
                        {
                            lblStatus.Text = "打开失败：" + ex.Message;
                        }
                    }
                    else
                    {
                        lblStatus.Text = "下载地址无效";
                    }
                    dialog.Close();
                };
                panel.Children.Add(downloadBtn);

                var laterBtn = new Button
                {
                    Content = "稍后再说",
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
                };
                Avalonia.Automation.AutomationProperties.SetName(laterBtn, "稍后再说按钮");
                laterBtn.Click += (s, e) => dialog.Close();
                panel.Children.Add(laterBtn);

                dialog.Content = panel;
                // ShowDialog returns a task that is not awaited here, so CheckUpdate returns as
                // soon as the dialog is shown.
                dialog.ShowDialog(this);
            }
            else
            {
                // Here current is the full assembly version string with all four parts, or the
                // fallback.
                lblStatus.Text = "当前已是最新版本 v" + current;
            }
        }
        catch (Exception ex)
        {
            lblStatus.Text = "检查更新失败：" + ex.Message;
        }
    }

    private void ShowBlocklist()
    {
        // An empty list only sets the status text, and no dialog opens.
        var users = _blockManager.GetBlockedUsers();
        if (users.Count == 0)
        {
            lblStatus.Text = "黑名单为空";
            return;
        }

        var dialog = new Window
        {
            Title = "黑名单管理",
            Width = 400,
            Height = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8
        };

        // countBlock is kept in a variable so each unblock handler can rewrite the heading.
        var countBlock = new TextBlock
        {
            Text = $"共屏蔽 {users.Count} 位用户",
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(countBlock);

        var scroll = new ScrollViewer();
        var listPanel = new StackPanel { Spacing = 4 };

        foreach (var user in users)
        {
            // Each user gets a two-column row. The name and plugin id fill the star column, and
            // the button sits in the auto-sized column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var nameText = new TextBlock
            {
                Text = user.Name + " (" + user.PluginId + ")",
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 0);

            // The user entry is stored in Tag so the click handler can read it back from the
            // sender.
            var unbanBtn = new Button { Content = "解除屏蔽", Tag = user };
            Avalonia.Automation.AutomationProperties.SetName(unbanBtn, "解除屏蔽 " + user.Name);
            unbanBtn.Click += (s, e) =>
            {
                // The handler unblocks by the Uid and PluginId pair and removes this row, which is
                // the grid captured by the closure. It then recounts from the manager rather than
                // from the visible rows, and closes the dialog once the count reaches zero.
                if (s is Button btn && btn.Tag is Models.BlockedUser u)
                {
                    _blockManager.UnblockUser(u.Uid, u.PluginId);
                    listPanel.Children.Remove(grid);
                    var remaining = _blockManager.GetBlockedUsers().Count;
                    countBlock.Text = $"共屏蔽 {remaining} 位用户";
                    if (remaining == 0) dialog.Close();
                }
            };
            Grid.SetColumn(unbanBtn, 1);

            grid.Children.Add(nameText);
            grid.Children.Add(unbanBtn);
            listPanel.Children.Add(grid);
        }

        scroll.Content = listPanel;
        panel.Children.Add(scroll);

        var clearBtn = new Button { Content = "清空黑名单", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        Avalonia.Automation.AutomationProperties.SetName(clearBtn, "清空黑名单按钮");
        clearBtn.Click += (s, e) =>
        {
            // Every entry is cleared and the dialog closes with no confirmation step; the status
            // line is left unchanged.
            _blockManager.ClearAll();
            dialog.Close();
        };
        panel.Children.Add(clearBtn);

        var closeBtn = new Button { Content = "关闭", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        Avalonia.Automation.AutomationProperties.SetName(closeBtn, "关闭按钮");
        closeBtn.Click += (s, e) => dialog.Close();
        panel.Children.Add(closeBtn);

        dialog.Content = panel;
        dialog.ShowDialog(this);
    }

    private void ShowAbout()
    {
        var dialog = new Window
        {
            Title = "关于我们",
            Width = 400,
            Height = 250,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        panel.Children.Add(new TextBlock
        {
            Text = "论坛广场",
            FontSize = 22,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = "ForumGuangChang Desktop",
            FontSize = 14,
            Foreground = Avalonia.Media.Brushes.Gray,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });

        // The version shown here is a fixed string, separate from the assembly version that
        // CheckUpdate reads.
        panel.Children.Add(new TextBlock
        {
            Text = "版本：v1.0.0",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = "支持社区：争渡论坛、天坦社区、点明圈、帮盲社区",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = "专为读屏软件优化，致力于为视障用户提供无障碍的社区浏览体验。",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });

        var closeBtn = new Button
        {
            Content = "关闭",
            Width = 100,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 12, 0, 0)
        };
        Avalonia.Automation.AutomationProperties.SetName(closeBtn, "关闭按钮");
        closeBtn.Click += (s, e) => dialog.Close();
        panel.Children.Add(closeBtn);

        dialog.Content = panel;
        dialog.ShowDialog(this);
    }

    private async Task ShowVersionHistory()
    {
        lblStatus.Text = "正在获取版本历史...";
        try
        {
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            // URL building and the timeout work as in CheckUpdate. HTTP, timeout and JSON errors
            // all end in the catch block below.
            var json = await client.GetStringAsync(_settings.AppServerUrl + "version-history.json");
            var data = System.Text.Json.JsonSerializer.Deserialize<VersionHistoryData>(json);

            // A null result, a missing list or an empty list all mean no dialog is shown; the
            // status reports that there is no history.
            if (data?.Versions == null || data.Versions.Count == 0)
            {
                lblStatus.Text = "暂无版本历史记录";
                return;
            }

            var dialog = new Window
            {
                Title = "版本历史",
                Width = 500,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 8
            };

            panel.Children.Add(new TextBlock
            {
                Text = "版本历史",
                FontSize = 18,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Avalonia.Thickness(0, 0, 0, 8),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });

            var scroll = new ScrollViewer();
            var listPanel = new StackPanel { Spacing = 6 };

            foreach (var v in data.Versions)
            {
                // Only entries whose Platform contains "windows" are listed. string.Contains is
                // ordinal and case-sensitive, so "Windows" does not match. If no entry matches,
                // the dialog still opens with an empty list.
                if (v.Platform != null && v.Platform.Contains("windows"))
                {
                    // The Transparent background makes the whole panel hit-testable, so a press
                    // anywhere in the item, not only on its text, raises PointerPressed.
                    var item = new StackPanel
                    {
                        Background = Avalonia.Media.Brushes.Transparent,
                        Margin = new Avalonia.Thickness(4),
                        Spacing = 2
                    };
                    var titleText = new TextBlock
                    {
                        Text = v.Title,
                        FontSize = 14,
                        FontWeight = Avalonia.Media.FontWeight.Bold
                    };
                    var dateText = new TextBlock
                    {
                        Text = "发布日期：" + v.ReleaseDate,
                        FontSize = 12,
                        Foreground = Avalonia.Media.Brushes.Gray
                    };
                    item.Children.Add(titleText);
                    item.Children.Add(dateText);

                    // Each press builds a new detail window from the captured v. In C#, a foreach
                    // variable is new on each iteration, so every item shows its own entry.
                    item.PointerPressed += (s, e) =>
                    {
                        var detailDialog = new Window
                        {
                            Title = v.Title,
                            Width = 450,
                            Height = 350,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };
                        var detailPanel = new StackPanel
                        {
                            Margin = new Avalonia.Thickness(16),
                            Spacing = 8
                        };
                        detailPanel.Children.Add(new TextBlock
                        {
                            Text = v.Title,
                            FontSize = 16,
                            FontWeight = Avalonia.Media.FontWeight.Bold
                        });
                        detailPanel.Children.Add(new TextBlock
                        {
                            Text = "版本号：" + v.Version + " 发布日期：" + v.ReleaseDate,
                            FontSize = 13,
                            Foreground = Avalonia.Media.Brushes.Gray,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        });
                        detailPanel.Children.Add(new TextBlock
                        {
                            Text = "更新内容：",
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            Margin = new Avalonia.Thickness(0, 8, 0, 0)
                        });
                        // When Changes is null, only the "更新内容" heading appears, with no bullet
                        // lines.
                        if (v.Changes != null)
                        {
                            foreach (var c in v.Changes)
                            {
                                detailPanel.Children.Add(new TextBlock
                                {
                                    Text = "• " + c,
                                    FontSize = 13,
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                                });
                            }
                        }
                        var detailClose = new Button
                        {
                            Content = "关闭",
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                            Margin = new Avalonia.Thickness(0, 12, 0, 0)
                        };
                        Avalonia.Automation.AutomationProperties.SetName(detailClose, "关闭按钮");
                        detailClose.Click += (ss, ee) => detailDialog.Close();
                        detailPanel.Children.Add(detailClose);
                        detailDialog.Content = detailPanel;
                        // The detail dialog is owned by the history dialog, so it is centred on
                        // that dialog and modal to it rather than to the settings window.
                        detailDialog.ShowDialog(dialog);
                    };
                    // The automation name combines the title, the date and a click hint so screen
                    // readers announce the whole entry as one item.
                    Avalonia.Automation.AutomationProperties.SetName(item, v.Title + "，发布日期" + v.ReleaseDate + "，点击可查看详情");
                    listPanel.Children.Add(item);
                    // A Separator follows every listed entry, including the last.
                    listPanel.Children.Add(new Separator());
                }
            }

            scroll.Content = listPanel;
            panel.Children.Add(scroll);

            var closeBtn = new Button
            {
                Content = "关闭",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            Avalonia.Automation.AutomationProperties.SetName(closeBtn, "关闭按钮");
            closeBtn.Click += (s, e) => dialog.Close();
            panel.Children.Add(closeBtn);

            dialog.Content = panel;
            dialog.ShowDialog(this);
            // ShowDialog is not awaited, so the loading message is cleared as soon as the history
            // dialog opens.
            lblStatus.Text = "";
        }
        catch (Exception ex)
        {
            // Network, timeout and deserialization failures are all shown with the exception
            // message in the status line.
            lblStatus.Text = "获取版本历史失败：" + ex.Message;
        }
    }
}
