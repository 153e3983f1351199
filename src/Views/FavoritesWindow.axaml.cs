/*
 * Shows the shared favorites store as a list of cards, each offering to open or remove its entry.
 * LoadFavorites rebuilds the whole panel from FavoriteManager.Instance every time; clearing and
 * removing change the store first and then call it, so the cards match the store. Opening, by
 * button or by double-tapping a card, stores the item in SelectedToOpen and closes the window, so
 * the caller reads that property once the window has closed.
 */
using System;
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ForumGuangChang.Models;
using ForumGuangChang.Services;

namespace ForumGuangChang.Views;

public partial class FavoritesWindow : Window
{
    /// <summary>
    /// Stays null when the window is closed with the close button or by other means, so callers
    /// must check for null before opening anything.
    /// </summary>
    public FavoriteItem? SelectedToOpen { get; private set; }

    private FavoriteManager _favorites = FavoriteManager.Instance;

    public FavoritesWindow()
    {
        InitializeComponent();
        LoadFavorites();

        btnClear.Click += (s, e) =>
        {
            _favorites.Clear();
            LoadFavorites();
        };

        btnClose.Click += (s, e) =>
        {
            Close();
        };
    }

    private void LoadFavorites()
    {
        // Every action redraws the list from scratch, so old cards are removed first; without
        // this, each rebuild would append duplicates.
        favPanel.Children.Clear();
        var favorites = _favorites.GetFavorites();

        // When the store is empty, a hint replaces the cards and the method returns before
        // building anything.
        if (favorites.Count == 0)
        {
            favPanel.Children.Add(new TextBlock
            {
                Text = "收藏夹还是空的。看帖子时点楼层右侧的「收藏」按钮，帖子回复都能收进来。",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray,
                Margin = new Avalonia.Thickness(8, 24, 8, 8),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });
            return;
        }

        foreach (var fav in favorites)
        {
            // The item rides in Tag so the double-tap handler can recover it from the sender.
            var border = new Border
            {
                Tag = fav,
                Padding = new Avalonia.Thickness(10),
                Background = Avalonia.Application.Current?.TryFindResource("CardBackgroundBrush", out var res) == true && res is IBrush brush
                    ? brush
                    : new SolidColorBrush(Color.FromArgb(255, 32, 32, 36)),
                Margin = new Avalonia.Thickness(0, 2),
                CornerRadius = new Avalonia.CornerRadius(6),
            };

            var panel = new StackPanel();

            // Any type other than "thread" is labelled as a reply with its floor, so Floor 5 gives
            // "[回复·5楼] ".
            var typeLabel = fav.Type == "thread" ? "[帖子] " : $"[回复·{fav.Floor}楼] ";
            var titleText = new TextBlock
            {
                Text = typeLabel + fav.Title,
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            // The accessible name says whether the entry is a thread or a reply but leaves out the
            // floor number.
            var titleAccessibleText = "收藏的" + (fav.Type == "thread" ? "帖子" : "回复") + "：" + fav.Title;
            AutomationProperties.SetName(titleText, titleAccessibleText);

            var excerptText = new TextBlock
            {
                Text = fav.Excerpt,
                FontSize = 12,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };

            var meta = new TextBlock
            {
                Text = $"{fav.Author} · {fav.PluginId} · 收藏于 {fav.SavedAt:MM-dd HH:mm}",
                FontSize = 11,
                Foreground = Brushes.Gray,
                Margin = new Avalonia.Thickness(0, 4, 0, 0)
            };

            var buttons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Margin = new Avalonia.Thickness(0, 6, 0, 0)
            };

            var openBtn = new Button
            {
                Content = "打开",
                FontSize = 12,
                MinWidth = 70,
                Tag = fav
            };
            AutomationProperties.SetName(openBtn, "打开收藏：" + fav.Title);
            // The handler reads the item from the button's Tag rather than capturing the loop
            // variable.
            openBtn.Click += (s, e) =>
            {
                if (s is Button b && b.Tag is FavoriteItem f)
                {
                    SelectedToOpen = f;
                    Close();
                }
            };

            var removeBtn = new Button
            {
                Content = "移除收藏",
                FontSize = 12,
                MinWidth = 90,
                Tag = fav
            };
            AutomationProperties.SetName(removeBtn, "移除收藏：" + fav.Title);
            removeBtn.Click += (s, e) =>
            {
                if (s is Button b && b.Tag is FavoriteItem f)
                {
                    // The store is changed before the rebuild, so the removed card disappears on
                    // redraw.
                    _favorites.Remove(f);
                    LoadFavorites();
                }
            };

            buttons.Children.Add(openBtn);
            buttons.Children.Add(removeBtn);

            panel.Children.Add(titleText);
            // The excerpt block is added only when there is text, so cards without an excerpt get
            // no empty row.
            if (!string.IsNullOrEmpty(fav.Excerpt))
                panel.Children.Add(excerptText);
            panel.Children.Add(meta);
            panel.Children.Add(buttons);

            border.Child = panel;

            // Double-tapping a card does the same as its open button.
            border.DoubleTapped += (s, e) =>
            {
                if (s is Border b && b.Tag is FavoriteItem f)
                {
                    SelectedToOpen = f;
                    Close();
                }
            };

            favPanel.Children.Add(border);
        }
    }
}
