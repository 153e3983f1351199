using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ForumGuangChang.Stubs;
using ForumGuangChang.Utils;

[assembly: AvaloniaTestApplication(typeof(ForumGuangChang.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForumGuangChang.Tests;

/// <summary>
/// Points the program's data folder at a scratch folder and both servers at the stand-in, started on
/// a free loopback port, before anything loads; the headless application is the program's own App.
/// </summary>
public static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("fgc-tests-").FullName);
        var server = StandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
        server.StartAsync().GetAwaiter().GetResult();
        var serverUrl = server.Urls.First() + "/";
        SettingsManager.Instance.ZhengduBaseUrl = serverUrl;
        SettingsManager.Instance.AppServerUrl = serverUrl;
        SettingsManager.Instance.ShowTutorial = false;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// What a user does and reads: click, wait for the window to show something, find it by its text.
/// </summary>
public static class Ui
{
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("条件未满足");
            await Task.Delay(50);
        }
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static IEnumerable<T> All<T>(ILogical root) where T : ILogical =>
        root.GetLogicalDescendants().OfType<T>();

    public static Button? Button(ILogical root, string text) =>
        All<Button>(root).FirstOrDefault(b => b.Content as string == text);

    public static IEnumerable<string> Texts(ILogical root) =>
        All<TextBlock>(root).Select(t => t.Text ?? "");

    public static Window? Owned(Window owner, string title) =>
        owner.OwnedWindows.FirstOrDefault(w => w.Title == title);

    public static T Named<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    public static string Status(Window window) => Named<TextBlock>(window, "lblStatus").Text ?? "";

    /// <summary>
    /// A mouse press and release on the control, for the rows that listen to PointerPressed.
    /// </summary>
    public static void Press(Window window, Control control)
    {
        window.UpdateLayout();
        control.BringIntoView();
        window.UpdateLayout();
        var point = control.TranslatePoint(new Point(4, 4), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    public static Task KeyPress(Window window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        return Task.Delay(50);
    }

    /// <summary>
    /// The update dialog that the stand-in's newer version brings up at start is closed here.
    /// </summary>
    public static async Task<MainWindow> OpenMain()
    {
        var window = new MainWindow();
        window.Show();
        await Until(() => Owned(window, "版本更新") != null);
        Owned(window, "版本更新")!.Close();
        return window;
    }

    /// <summary>
    /// 争渡论坛, then 登录 with the account, up to the board list that the login brings.
    /// </summary>
    public static async Task<MainWindow> LoggedInMain(string account = "小明", string password = "xiaoming123")
    {
        var window = await OpenMain();
        Click(Button(window, "争渡论坛")!);
        await Until(() => Button(window, "最新回复 (0帖)") != null);
        Click(Named<Button>(window, "btnLogin"));
        await Until(() => Owned(window, "登录") != null);
        var dialog = Owned(window, "登录")!;
        Named<TextBox>(dialog, "txtAccount").Text = account;
        Named<TextBox>(dialog, "txtPassword").Text = password;
        Click(Named<Button>(dialog, "btnLogin"));
        await Until(() => Button(window, "软件交流 (0帖)") != null && Status(window) == "登录成功");
        return window;
    }

    public static async Task OpenBoard(MainWindow window, string board)
    {
        Click(Button(window, board + " (0帖)")!);
        await Until(() => Named<Grid>(window, "threadListView").IsVisible && ThreadRows(window).Any());
    }

    public static List<Border> ThreadRows(Window window) =>
        Named<StackPanel>(window, "threadListPanel").Children.OfType<Border>().ToList();

    public static string RowTitle(Border row) => Texts(row).First();

    public static async Task OpenThread(MainWindow window, string title)
    {
        Press(window, ThreadRows(window).First(r => RowTitle(r).EndsWith(title)));
        await Until(() => Named<Grid>(window, "threadDetailView").IsVisible && Named<TextBlock>(window, "lblThreadTitle").Text == title);
    }

    public static List<Border> Floors(Window window) =>
        Named<StackPanel>(window, "postListPanel").Children.OfType<Border>().ToList();

    public static string FloorHeader(Border floor) => Texts(floor).First();
}
