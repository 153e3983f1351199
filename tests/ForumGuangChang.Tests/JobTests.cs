/*
 * Each test opens a real MainWindow and works it as a user would, by clicking buttons, typing into
 * named boxes and pressing keys. It then waits with Until for the screen to change, because the
 * forum calls run asynchronously against the local server that TestSetup starts. Windows are found
 * by their titles among a window's owned windows, and controls by their caption or name, so
 * renaming a caption or control breaks these tests. The settings, favourite, history and block
 * stores are shared singletons saved in the scratch data folder, so some tests read their effects
 * back through fresh manager instances or the settings file. Most tests start from OpenMain or
 * LoggedInMain, which close the start-up update dialog first.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ForumGuangChang.Services;
using ForumGuangChang.Utils;
using ForumGuangChang.Views;
using static ForumGuangChang.Tests.Ui;

namespace ForumGuangChang.Tests;

/// <summary>
/// One test a job of JOBS.md, driving the program's own windows against the stand-in.
/// </summary>
public class JobTests
{
    [AvaloniaFact]
    public async Task J1_J16_Start_ShowsCommunities_Tutorial_UntilTicked_AndUpdateDialog()
    {
        // TestSetup switches the tutorial off for every other test, so it is switched back on here
        // before the window reads it.
        SettingsManager.Instance.ShowTutorial = true;
        var window = new MainWindow();
        window.Show();
        // At start both the update dialog and the tutorial come up as owned windows, and the wait
        // needs both before it checks the title, the community list and the version text.
        await Until(() => Owned(window, "版本更新") != null && Owned(window, "快捷键说明") != null);
        Assert.Equal("论坛广场", window.Title);
        Assert.NotNull(Button(window, "争渡论坛"));
        Assert.NotNull(Button(window, "我的收藏"));
        Assert.NotNull(Button(window, "浏览历史"));
        Assert.Contains("发现新版本 2.1.0，建议更新。", Texts(Owned(window, "版本更新")!));

        var tutorial = Owned(window, "快捷键说明")!;
        // The tutorial has exactly one checkbox, and it must be ticked before the confirm button
        // for the close to write ShowTutorial false into settings.json.
        All<CheckBox>(tutorial).Single().IsChecked = true;
        Click(Button(tutorial, "我知道了")!);
        Assert.False(tutorial.IsVisible);
        Assert.Contains("\"ShowTutorial\": false", File.ReadAllText(Path.Combine(SettingsManager.DataFolder, "settings.json")));

        // A second main window opened afterwards must not bring the tutorial up again.
        var second = await OpenMain();
        Assert.Null(Owned(second, "快捷键说明"));
    }

    /// <summary>
    /// Login is refused with a status message until a community is chosen. Once one is chosen, the
    /// board list holds only the virtual boards until login, so the real board is absent before
    /// login and present after it.
    /// </summary>
    [AvaloniaFact]
    public async Task J2_J5_Login_WrongPasswordShowsServerMessage_ThenBoardsAndAlreadyLoggedIn()
    {
        var window = await OpenMain();
        Click(Named<Button>(window, "btnLogin"));
        Assert.Equal("请先选择社区", Status(window));
        Click(Button(window, "争渡论坛")!);
        await Until(() => Button(window, "最新回复 (0帖)") != null);
        Assert.Null(Button(window, "软件交流 (0帖)"));

        Click(Named<Button>(window, "btnLogin"));
        await Until(() => Owned(window, "登录") != null);
        var dialog = Owned(window, "登录")!;
        Named<TextBox>(dialog, "txtAccount").Text = "阿兰";
        Named<TextBox>(dialog, "txtPassword").Text = "wrong";
        Click(Named<Button>(dialog, "btnLogin"));
        // A wrong password keeps the dialog open and shows the server's own message after the
        // failure prefix in its error label. The same dialog is then reused with the right
        // password.
        await Until(() => Named<TextBlock>(dialog, "lblError").Text == "登录失败：密码错误");
        Named<TextBox>(dialog, "txtPassword").Text = "alan456";
        Click(Named<Button>(dialog, "btnLogin"));
        await Until(() => Status(window) == "登录成功" && Button(window, "软件交流 (0帖)") != null);

        // Board captions carry a post count. Once the " (0帖)" suffix is stripped, the list shows
        // the five virtual boards first and then the forum's three boards, in order.
        var boards = Named<StackPanel>(window, "forumListPanel").Children.OfType<Button>().Select(b => (string)b.Content!);
        Assert.Equal(new[] { "最新回复", "最新发表", "最多浏览", "最多回帖", "精华帖", "软件交流", "生活杂谈", "求助问答" },
            boards.Select(b => b.Replace(" (0帖)", "")));
        // While logged in, pressing login again only reports that state in the status bar.
        Click(Named<Button>(window, "btnLogin"));
        await Until(() => Status(window) == "已登录");
    }

    /// <summary>
    /// The first page holds 20 rows with the pinned notice first, its mark set before the title.
    /// Loading more appends page two below, leaving the first 20 rows unchanged and repeating no
    /// title.
    /// </summary>
    [AvaloniaFact]
    public async Task J3_Board_ShowsMarksAndMeta_LoadMoreAppendsPageTwo()
    {
        var window = await LoggedInMain();
        await OpenBoard(window, "软件交流");
        var rows = ThreadRows(window);
        Assert.Equal(20, rows.Count);
        Assert.Equal("[置顶] 【公告】软件交流版规", RowTitle(rows[0]));
        // The meta line is the row's second text: author, a timestamp to the minute, reply count
        // and view count, joined by " · ".
        Assert.Matches(@"^阿兰 · \d{4}-\d\d-\d\d \d\d:\d\d · 0回复 · \d+浏览$", Texts(rows[0]).ElementAt(1));
        var loadMore = Named<Button>(window, "btnLoadMoreThreads");
        Assert.True(loadMore.IsVisible);

        Click(loadMore);
        await Until(() => ThreadRows(window).Count > 20);
        var titles = ThreadRows(window).Select(RowTitle).ToList();
        Assert.Equal(titles.Count, titles.Distinct().Count());
        Assert.Equal(rows.Select(RowTitle), titles.Take(20));

        Click(Named<Button>(window, "btnBack"));
        await OpenBoard(window, "精华帖");
        // Every row of the digest board carries the digest mark in front of its title.
        Assert.All(ThreadRows(window), r => Assert.StartsWith("[精华] ", RowTitle(r)));
    }

    [AvaloniaFact]
    public async Task J4_Thread_ShowsFloors_RecordsHistory_F5Reloads_EscGoesBack()
    {
        var window = await LoggedInMain();
        await OpenBoard(window, "求助问答");
        await OpenThread(window, "手机读屏突然没声音了怎么办");
        // The starter's floor is headed 楼主 and later floors are numbered from 2.
        Assert.StartsWith("楼主 · 老张 · ", FloorHeader(Floors(window)[0]));
        Assert.StartsWith("2楼 · 阿兰 · ", FloorHeader(Floors(window)[1]));
        // The tests run in the dark theme, where the 楼主 floor's light yellow takes dark text and buttons.
        Assert.All(new Control[] { All<TextBlock>(Floors(window)[0]).Last(), Button(Floors(window)[0], "查看资料")! },
            c => Assert.True(((Avalonia.Media.ISolidColorBrush)c.GetValue(TextBlock.ForegroundProperty)!).Color.R < 128));
        // The newest history entry sits at index 0, so it is the thread just opened; its Tid is
        // used for the reply below.
        var seen = HistoryManager.Instance.GetHistory()[0];
        Assert.Equal(("手机读屏突然没声音了怎么办", "老张"), (seen.Title, seen.Author));

        // Another member replies meanwhile; F5 shows it.
        var other = new Plugins.ZhengduPlugin();
        // The separate plugin has its own session under a different account, so the window's login
        // stays in place and the reply reaches the window only through the server.
        await other.Login("老张", "laozhang789");
        await other.ReplyThread(seen.Tid, "音量键调大就好了，谢谢！");
        var before = Floors(window).Count;
        await KeyPress(window, Key.F5);
        // F5 fetches the thread again; the wait expects exactly one more floor, with the new reply
        // as the last floor's last text.
        await Until(() => Floors(window).Count == before + 1);
        Assert.Equal("音量键调大就好了，谢谢！", Texts(Floors(window)[^1]).Last());

        // Escape leaves the thread and shows the board's thread list again.
        await KeyPress(window, Key.Escape);
        Assert.True(Named<Grid>(window, "threadListView").IsVisible);
    }

    [AvaloniaFact]
    public async Task J6_PostThread_AsksLoginFirst_EmptyTitleRefused_ThenBoardReloads()
    {
        var window = await OpenMain();
        Click(Button(window, "争渡论坛")!);
        await Until(() => Button(window, "最新回复 (0帖)") != null);
        // Without a login, Ctrl+N opens the login dialog and sets the status message instead of
        // opening the post dialog.
        await KeyPress(window, Key.N, RawInputModifiers.Control);
        await Until(() => Owned(window, "登录") != null);
        Assert.Equal("请先登录", Status(window));
        Owned(window, "登录")!.Close();

        window = await LoggedInMain("阿兰", "alan456");
        await OpenBoard(window, "生活杂谈");
        Click(Named<Button>(window, "btnPost"));
        await Until(() => Owned(window, "发帖") != null);
        var post = Owned(window, "发帖")!;
        Named<TextBox>(post, "txtContent").Text = "周六上午九点，公园南门集合。";
        Click(Named<Button>(post, "btnPost"));
        // An empty title is refused at once in the dialog's error label, so this check needs no
        // wait.
        Assert.Equal("请输入标题", Named<TextBlock>(post, "lblError").Text);
        Named<TextBox>(post, "txtTitle").Text = "本周六线下聚会";
        Click(Named<Button>(post, "btnPost"));
        // Right after a valid click the post button is disabled while the request runs. On success
        // the dialog hides, the status reports it and the board's list reloads with the new title.
        Assert.False(Named<Button>(post, "btnPost").IsEnabled);
        await Until(() => Status(window) == "发帖成功" && ThreadRows(window).Any(r => RowTitle(r) == "本周六线下聚会"));
        Assert.False(post.IsVisible);

        // Back home no board is chosen any more, so the post goes to the first listed board, a
        // virtual one the forum refuses, and not to 生活杂谈.
        await KeyPress(window, Key.Escape);
        await KeyPress(window, Key.N, RawInputModifiers.Control);
        // The wait needs a post dialog that is showing, not merely one present in the owned list.
        await Until(() => Owned(window, "发帖") is { IsVisible: true });
        post = Owned(window, "发帖")!;
        Named<TextBox>(post, "txtTitle").Text = "首页发的帖";
        Named<TextBox>(post, "txtContent").Text = "内容";
        Click(Named<Button>(post, "btnPost"));
        // The forum's refusal comes back into the dialog's error label after the failure prefix.
        await Until(() => Named<TextBlock>(post, "lblError").Text == "发帖失败：板块不存在");
    }

    [AvaloniaFact]
    public async Task J7_Reply_BlankNotSent_CtrlEnterSendsAndShows()
    {
        var window = await LoggedInMain();
        await OpenBoard(window, "软件交流");
        await OpenThread(window, "饿了么新版读屏体验分享");
        var before = Floors(window).Count;
        var reply = Named<TextBox>(window, "txtReply");
        reply.Text = "   ";
        // The blank reply gets no check of its own; the later wait for exactly one new floor is
        // what covers it.
        Click(Named<Button>(window, "btnSendReply"));

        // Ctrl+R moves keyboard focus into the reply box.
        await KeyPress(window, Key.R, RawInputModifiers.Control);
        Assert.True(reply.IsFocused);
        reply.Text = "朋友圈的按钮也能读了。";
        // Two Ctrl+Enter presses go in back to back, the first not awaited, and the test still
        // expects a single new floor.
        _ = KeyPress(window, Key.Enter, RawInputModifiers.Control);
        await KeyPress(window, Key.Enter, RawInputModifiers.Control);
        await Until(() => Floors(window).Count == before + 1);
        Assert.StartsWith("朋友圈的按钮也能读了。", Texts(Floors(window)[^1]).Last());
        // Floors are numbered from 1 with the starter's floor, so the new floor's number is the
        // new count: with 3 floors before, the reply is headed 4楼 by the logged-in account.
        Assert.StartsWith($"{before + 1}楼 · 小明", FloorHeader(Floors(window)[^1]));
        // A sent reply empties the box.
        Assert.Equal("", reply.Text);
    }

    [AvaloniaFact]
    public async Task J8_AddResources_InsertLink_And_AudioUploadInsertsTag()
    {
        var window = await OpenMain();
        Click(All<Button>(window).First(b => b.Content as string == "添加资源"));
        var menu = Owned(window, "添加资源")!;
        Click(Button(menu, "插入链接")!);
        var insert = Owned(window, "插入链接")!;
        var boxes = All<TextBox>(insert).ToList();
        boxes[0].Text = "https://www.example.com/a";
        boxes[1].Text = "说明";
        // The link entry writes url bbcode into the main window's reply box, taking the address
        // from the first box and the label from the second.
        Click(Button(insert, "插入")!);
        Assert.Equal("[url=https://www.example.com/a]说明[/url]", Named<TextBox>(window, "txtReply").Text);

        // The file picker can't run headless: its chosen path goes on as PickReplyFileAsync hands it.
        var file = Path.GetTempFileName();
        // The file is 300,000 bytes cycling through 0 to 255, with the byte cast wrapping each
        // index, so the download can be compared byte for byte.
        File.WriteAllBytes(file, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        var inserted = "";
        // The window takes the media kind, the file path and a callback that receives the finished
        // tag. Its insert button becomes enabled once the upload is done, with the progress bar at
        // 100.
        var upload = new MediaUploadWindow("audio", file, tag => inserted = tag);
        _ = upload.ShowDialog(window);
        await Until(() => Button(upload, "插入音频")!.IsEnabled);
        Assert.Equal(100, All<ProgressBar>(upload).Single().Value);
        Click(Button(upload, "插入音频")!);
        // The tag wraps the stored file's address and the default audio label, and fetching that
        // address must return the file unchanged.
        var url = System.Text.RegularExpressions.Regex.Match(inserted, @"^\[audio\](.+)\|我的音频\[/audio\]$").Groups[1].Value;
        Assert.Equal(File.ReadAllBytes(file), await new HttpClient().GetByteArrayAsync(url));
    }

    [AvaloniaFact]
    public async Task J8_VideoNeedsPledge_AgreeOnlyAfterTick_KeptInSettings()
    {
        var window = await OpenMain();
        Click(All<Button>(window).First(b => b.Content as string == "添加资源"));
        Click(Button(Owned(window, "添加资源")!, "上传本地视频")!);
        // Choosing a local video upload brings up a pledge dialog. Its agree button, the dialog's
        // last button, starts disabled and is enabled only later, so the wait allows up to 20
        // seconds.
        await Until(() => Owned(window, "我们来手拉手约定一下吧") != null);
        var pledge = Owned(window, "我们来手拉手约定一下吧")!;
        var agree = All<Button>(pledge).Last();
        Assert.False(agree.IsEnabled);
        await Until(() => agree.IsEnabled, 20);

        // Agreeing without the tick opens a prompt owned by the pledge dialog and records nothing.
        // With the tick, the dialog hides and VideoPledgeAccepted true is written to
        // settings.json.
        Click(agree);
        Assert.NotNull(Owned(pledge, "提示"));
        Assert.False(SettingsManager.Instance.VideoPledgeAccepted);
        All<CheckBox>(pledge).Single().IsChecked = true;
        Click(agree);
        Assert.False(pledge.IsVisible);
        Assert.Contains("\"VideoPledgeAccepted\": true", File.ReadAllText(Path.Combine(SettingsManager.DataFolder, "settings.json")));

        var file = Path.GetTempFileName();
        File.WriteAllText(file, "video");
        var inserted = "";
        var upload = new MediaUploadWindow("video", file, tag => inserted = tag);
        _ = upload.ShowDialog(window);
        await Until(() => Button(upload, "插入视频")!.IsEnabled);
        Click(Button(upload, "插入视频")!);
        // The video tag carries a loopback address on the server's port under files/video,
        // followed by the default video label.
        Assert.Matches(@"^\[video\]http://127\.0\.0\.1:\d+/files/video/\w+/.+\|我的视频\[/video\]$", inserted);
    }

    [AvaloniaFact]
    public async Task J9_VoiceRecording_RecordStopUpload_InsertsAudioTag()
    {
        var window = await OpenMain();
        Click(All<Button>(window).First(b => b.Content as string == "添加资源"));
        Click(Button(Owned(window, "添加资源")!, "语音录音")!);
        var record = Owned(window, "语音录音上传")!;
        Click(Button(record, "开始录音")!);
        // Recording runs for a real second before it is stopped, and the window's first text then
        // reports the finished recording.
        await Task.Delay(1000);
        Click(Button(record, "停止录音")!);
        Assert.StartsWith("录音完成", Texts(record).First());
        // Stop-and-upload opens an upload dialog owned by the recording window. Its insert button
        // puts the audio tag into the main window's reply box.
        Click(Button(record, "停止并上传")!);
        await Until(() => Owned(record, "上传音频") is { } up && Button(up, "插入音频")!.IsEnabled);
        Click(Button(Owned(record, "上传音频")!, "插入音频")!);

        var reply = Named<TextBox>(window, "txtReply").Text!;
        var url = System.Text.RegularExpressions.Regex.Match(reply, @"^\[audio\](.+)\|我的音频\[/audio\]$").Groups[1].Value;
        var wav = await new HttpClient().GetByteArrayAsync(url);
        // The uploaded recording is a WAV file: it starts with RIFF and holds more than the 44
        // header bytes.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.True(wav.Length > 44, "recorded samples after the WAV header");
    }

    [AvaloniaFact]
    public async Task J10_J13_J14_FloorLinks_BlockUser_AndProfile()
    {
        var window = await LoggedInMain();
        await OpenBoard(window, "精华帖");
        await OpenThread(window, "NVDA 入门教程合集");

        // Floor 2's media button shows its link count, 4 here. The list puts the audio entry first
        // and labels each entry by its kind, and each button's Tag holds its address.
        Click(Button(Floors(window)[1], "链接/媒体(4)")!);
        var links = Owned(window, "链接/媒体")!;
        var buttons = All<Button>(links).ToList();
        Assert.Equal(new[] { "播放音频：入门讲解", "打开链接：NVDA 使用手册", "查看图片：查看图片", "打开链接：旧版安装包" },
            buttons.Select(b => (string)b.Content!));
        Assert.Equal("https://www.example.com/nvda-guide", buttons[1].Tag);
        Click(buttons[3]);
        // Opening the fourth entry fails with an unsupported-address status.
        Assert.Equal("打开失败：不支持的链接地址", Status(window));

        Click(Button(Floors(window)[1], "查看资料")!);
        var profile = window.OwnedWindows.OfType<UserProfileWindow>().Single();
        // The profile window loads asynchronously, and the wait on the name is what makes its
        // other labels ready to read.
        await Until(() => Named<TextBlock>(profile, "lblUsername").Text == "小明");
        Assert.Equal(("正式会员", "读屏路上，一起前行", "120", "在线"),
            (Named<TextBlock>(profile, "lblGroup").Text, Named<TextBlock>(profile, "lblSign").Text,
             Named<TextBlock>(profile, "lblCredits").Text, Named<TextBlock>(profile, "lblOnlineStatus").Text));
        Assert.Equal("2023-03-15 10:20", Named<TextBlock>(profile, "lblRegDate").Text);
        // The posts button opens, owned by the profile window, a list of the threads the user took
        // part in.
        Click(Named<Button>(profile, "btnUserPosts"));
        await Until(() => Owned(profile, "参与的主题") != null);
        Assert.Contains("NVDA 入门教程合集", Texts(Owned(profile, "参与的主题")!));
        profile.Close();

        Click(Button(Floors(window)[1], "屏蔽TA")!);
        Assert.Equal("已屏蔽用户 小明", Status(window));
        // Blocking floor 2's author hides that author's floors at once, leaving only the starter's
        // floor.
        Assert.Single(Floors(window));
        Click(Named<Button>(window, "btnSettings"));
        var settings = window.OwnedWindows.OfType<SettingsWindow>().Single();
        Click(Named<Button>(settings, "btnManageBlocklist"));
        var blocklist = Owned(settings, "黑名单管理")!;
        // The block list shows each entry as a name plus the community id in brackets. Unblocking
        // the only entry empties BlockManager and closes the list.
        Assert.Contains("小明 (plugin_zhengdu)", Texts(blocklist));
        Click(Button(blocklist, "解除屏蔽")!);
        Assert.Empty(BlockManager.Instance.GetBlockedUsers());
        Assert.False(blocklist.IsVisible);
    }

    [AvaloniaFact]
    public async Task J11_Favourites_ToggleListOpenRemoveClear()
    {
        var window = await LoggedInMain();
        await OpenBoard(window, "求助问答");
        await OpenThread(window, "NVDA 入门教程合集");
        // Ctrl+E favourites the open thread. The floor's own button favourites that floor and
        // changes its caption to 已收藏.
        await KeyPress(window, Key.E, RawInputModifiers.Control);
        Assert.Equal("已收藏此帖，可在左侧-我的收藏中查看", Status(window));
        Click(Button(Floors(window)[1], "收藏")!);
        Assert.NotNull(Button(Floors(window)[1], "已收藏"));
        Click(Named<Button>(window, "btnBack"));

        await KeyPress(window, Key.F, RawInputModifiers.Control);
        var favorites = window.OwnedWindows.OfType<FavoritesWindow>().Single();
        // Favourites are listed newest first, so the floor entry made second comes above the
        // thread entry. Only texts starting with a bracket are entry titles.
        Assert.Equal(new[] { "[回复·2楼] NVDA 入门教程合集 · 2楼", "[帖子] NVDA 入门教程合集" },
            Texts(favorites).Where(t => t.StartsWith("[")));
        // The first remove button belongs to the floor entry, and a fresh FavoriteManager reads
        // the store back and finds one entry left.
        Click(All<Button>(favorites).First(b => b.Content as string == "移除收藏"));
        Assert.Single(new FavoriteManager().GetFavorites());
        // Opening the remaining thread entry shows the thread with its favourite button already in
        // the favourited state.
        Click(Button(favorites, "打开")!);
        await Until(() => Named<Grid>(window, "threadDetailView").IsVisible);
        Assert.Equal("NVDA 入门教程合集", Named<TextBlock>(window, "lblThreadTitle").Text);
        Assert.Equal("已收藏此帖", Button(window, "已收藏此帖")!.Content);

        Click(Button(window, "我的收藏")!);
        // The sidebar button opens another favourites window, so Last picks the new one. Clearing
        // it leaves the empty-list message as its second text.
        favorites = window.OwnedWindows.OfType<FavoritesWindow>().Last();
        Click(Named<Button>(favorites, "btnClear"));
        Assert.StartsWith("收藏夹还是空的", Texts(favorites).ElementAt(1));
    }

    [AvaloniaFact]
    public async Task J12_History_NewestFirst_Clear()
    {
        // The entries are added straight to the history store before the window opens. The window
        // must then list them newest first, and clearing must empty both the window and the file
        // that a fresh HistoryManager reads.
        HistoryManager.Instance.AddHistory("30", "旧帖", "阿兰", "plugin_zhengdu");
        HistoryManager.Instance.AddHistory("31", "新帖", "老张", "plugin_zhengdu");
        var window = await OpenMain();
        Click(Named<Button>(window, "btnHistoryNav"));
        var history = window.OwnedWindows.OfType<HistoryWindow>().Single();
        var titles = Texts(history).Where(t => t is "旧帖" or "新帖").ToList();
        Assert.Equal(new[] { "新帖", "旧帖" }, titles);
        Click(Named<Button>(history, "btnClear"));
        Assert.Contains("暂无浏览记录", Texts(history));
        Assert.Empty(new HistoryManager().GetHistory());
    }

    [AvaloniaFact]
    public async Task J14_ProfileCentre_AsksLogin_ThenOwnProfile()
    {
        var window = await OpenMain();
        Click(Button(window, "争渡论坛")!);
        await Until(() => Button(window, "最新回复 (0帖)") != null);
        // Once a community is chosen, the profile centre still needs a login; when logged in, it
        // opens the account's own profile.
        Click(Named<Button>(window, "btnProfile"));
        Assert.Equal("请先登录", Status(window));

        window = await LoggedInMain("老张", "laozhang789");
        Click(Named<Button>(window, "btnProfile"));
        var profile = window.OwnedWindows.OfType<UserProfileWindow>().Single();
        await Until(() => Named<TextBlock>(profile, "lblUsername").Text == "老张");
        Click(Named<Button>(profile, "btnUserThreads"));
        await Until(() => Owned(profile, "发表的主题") != null);
        Assert.Contains("周末去公园听鸟叫", Texts(Owned(profile, "发表的主题")!));

        // A second login of the same account ends this window's login, so the next fetch fails.
        await LoggedInMain("老张", "laozhang789");
        Click(Named<Button>(profile, "btnUserPosts"));
        // A failed fetch shows in the name label after the failure prefix.
        await Until(() => Named<TextBlock>(profile, "lblUsername").Text!.StartsWith("加载失败："));
    }

    [AvaloniaFact]
    public async Task J15_Settings_DarkModeSaved_UpdateCheck_VersionHistory_About()
    {
        var window = await OpenMain();
        Click(Named<Button>(window, "btnSettings"));
        var settings = window.OwnedWindows.OfType<SettingsWindow>().Single();
        Named<ToggleSwitch>(settings, "toggleDarkMode").IsChecked = false;
        // Switching dark mode off is saved at once, so a fresh App initialised afterwards requests
        // the light theme.
        Assert.Equal("深色模式已关闭，重启后生效", Named<TextBlock>(settings, "lblStatus").Text);
        var next = new App();
        next.Initialize();
        Assert.Equal(Avalonia.Styling.ThemeVariant.Light, next.RequestedThemeVariant);
        // Dark mode is switched back on so that tests run later still get the dark theme, which
        // J4's colour check expects.
        Named<ToggleSwitch>(settings, "toggleDarkMode").IsChecked = true;

        Click(Named<Button>(settings, "btnCheckUpdate"));
        // The update check finds the server's newer version and shows its notes in a dialog owned
        // by the settings window.
        await Until(() => Owned(settings, "发现新版本") != null);
        Assert.Contains("更新内容：新增本地图片上传；修复读屏下帖子列表朗读顺序的问题。", Texts(Owned(settings, "发现新版本")!));

        Click(Named<Button>(settings, "btnVersionHistory"));
        await Until(() => Owned(settings, "版本历史") != null);
        var history = Owned(settings, "版本历史")!;
        // Version entries are the panels with exactly two children and a title TextBlock first,
        // listed newest version first.
        var entries = All<StackPanel>(history).Where(p => p.Children.Count == 2 && p.Children[0] is TextBlock).ToList();
        Assert.Equal(new[] { "论坛广场 2.1.0", "论坛广场 2.0.0" }, entries.Select(e => ((TextBlock)e.Children[0]).Text));
        // Press works from on-screen coordinates, so the history window must be shown and laid out
        // first. Pressing an entry opens that version's notes.
        history.Show();
        Press(history, entries[1]);
        Assert.Contains("• 支持语音录音上传", Texts(Owned(history, "论坛广场 2.0.0")!));

        Click(Named<Button>(settings, "btnAbout"));
        // The about dialog names the program.
        Assert.Contains("论坛广场", Texts(Owned(settings, "关于我们")!));
    }
}
