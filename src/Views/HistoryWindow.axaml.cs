/*
 * Lists the browsing history as rows in historyPanel, using data from HistoryManager. The list is
 * built when the window opens and rebuilt after the clear button empties the history.
 */
namespace ForumGuangChang.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ForumGuangChang.Models;
using ForumGuangChang.Services;

public partial class HistoryWindow : Window
{
    private HistoryManager _history = HistoryManager.Instance;

    public HistoryWindow()
    {
        InitializeComponent();
        LoadHistory();
        SetupEvents();
    }

    private void SetupEvents()
    {
        btnClear.Click += (s, e) =>
        {
            _history.ClearHistory();
            // Rebuilds the panel so the rows on screen match the history after clearing.
            LoadHistory();
        };

        btnClose.Click += (s, e) => Close();
    }

    private void LoadHistory()
    {
        // Removes the old rows first, so calling this again does not add duplicate rows.
        historyPanel.Children.Clear();
        var items = _history.GetHistory();

        // An empty history gets a gray placeholder text instead of rows.
        if (items.Count == 0)
        {
            historyPanel.Children.Add(new TextBlock { Text = "暂无浏览记录", Foreground = Brushes.Gray, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 20, 0, 0) });
            return;
        }

        foreach (var item in items)
        {
            var border = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Padding = new Avalonia.Thickness(8), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
            // Stores the item on the row so the press handler can check it.
            border.Tag = item;
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = item.Title, FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // ViewTime is shown as month-day hour:minute, for example 03-07 14:05.
            sp.Children.Add(new TextBlock { Text = $"作者：{item.Author} · 社区：{item.PluginId} · {item.ViewTime:MM-dd HH:mm}", FontSize = 11, Foreground = Brushes.Gray, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            border.Child = sp;
            border.PointerPressed += (s, e) =>
            {
                // Pressing a row closes the window only if its Tag holds a BrowsingHistoryItem.
                if (s is Border b && b.Tag is BrowsingHistoryItem)
                {
                    Close();
                }
            };
            historyPanel.Children.Add(border);
        }
    }
}
