/*
 * Drives the forum plugin directly, without windows, and the upload service, checking results and
 * the messages of thrown exceptions. Each test gets its plugin from a fresh MainViewModel, so each
 * plugin holds its own session.
 */
using System.Net;
using System.Net.Sockets;
using ForumGuangChang.Services;
using ForumGuangChang.Utils;
using ForumGuangChang.ViewModels;

namespace ForumGuangChang.Tests;

/// <summary>
/// ZhengduPlugin as MainViewModel hands it out, and MediaUploadService, against the stand-in.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Selecting the community by its displayed name makes the view model create the plugin, the
    /// same path the program takes.
    /// </summary>
    private static IForumPlugin NewPlugin()
    {
        var viewModel = new MainViewModel();
        viewModel.SelectPlugin(viewModel.Communities.Single(c => c.Name == "争渡论坛").Id);
        return viewModel.CurrentPlugin!;
    }

    [Fact]
    public async Task J17_EditThread_EditPost_LoadMoreReplies_Logout()
    {
        var plugin = NewPlugin();
        await plugin.Login("xiaoming@example.com", "xiaoming123");
        var big = (await plugin.GetThreadList("0_replies", 1)).First(t => t.Title == "大家平时用什么读屏软件？");

        var page2 = await plugin.LoadMoreReplies(big.Tid, 2);
        // Page two starts at floor 21, one past the first page's 20 floors.
        Assert.Equal(21, page2[0].Floor);
        Assert.False(page2[0].IsAuthor);

        var detail = await plugin.GetThreadDetail(big.Tid);
        Assert.True(detail!.CanEdit);
        await plugin.EditThread(big.Tid, "大家平时用什么读屏软件？（汇总）", "统计结果放在后面。");
        // own is a reply by the logged-in account, not the starter's floor. The edits are read
        // back through a fresh detail fetch.
        var own = detail.Posts.First(p => p.IsOwn && !p.IsAuthor);
        await plugin.EditPost(own.Pid, "改成用 NVDA 了。");
        var edited = await plugin.GetThreadDetail(big.Tid);
        Assert.Equal("大家平时用什么读屏软件？（汇总）", edited!.Title);
        Assert.StartsWith("统计结果放在后面。", edited.Content);
        Assert.StartsWith("改成用 NVDA 了。", edited.Posts.Single(p => p.Pid == own.Pid).Content);

        var others = detail.Posts.First(p => !p.IsOwn);
        // Editing someone else's post throws a plain Exception carrying the forum's message.
        var refused = await Assert.ThrowsAsync<Exception>(() => plugin.EditPost(others.Pid, "x"));
        Assert.Equal("只能编辑自己的帖子", refused.Message);

        await plugin.Logout();
        Assert.False(await plugin.IsLogin());
        // Logout leaves CurrentUid as an empty string, not null.
        Assert.Equal("", plugin.CurrentUid);
    }

    [Fact]
    public async Task FailureShapes_PercentNoLine_JsonFailure_AndLostLogin()
    {
        var plugin = NewPlugin();
        // Login failures come out as plain Exceptions whose message is the server's text.
        Assert.Equal("用户不存在", (await Assert.ThrowsAsync<Exception>(() => plugin.Login("nobody", "x"))).Message);
        Assert.Equal("密码错误", (await Assert.ThrowsAsync<Exception>(() => plugin.Login("阿兰", "x"))).Message);

        await plugin.Login("阿兰", "alan456");
        Assert.True(await plugin.IsLogin());
        // A login elsewhere ends this one: the forum answers 1001.
        await NewPlugin().Login("alan@example.com", "alan456");
        var lost = await Assert.ThrowsAsync<Exception>(() => plugin.GetThreadList("1", 1));
        Assert.Equal("请先登录", lost.Message);
        Assert.False(await plugin.IsLogin());
    }

    [Fact]
    public async Task Upload_StoppedServer_IsAFailure()
    {
        // Binding port 0 and then stopping the listener gives a free loopback port with nothing
        // listening on it, so the upload's connection fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "audio");
        var saved = SettingsManager.Instance.AppServerUrl;
        // The shared setting is restored in finally so that later tests reach the working server.
        SettingsManager.Instance.AppServerUrl = $"http://127.0.0.1:{port}/";
        try
        {
            // A failure comes back as the tuple, not as an exception: false, an empty url and a
            // non-empty error.
            var (success, url, error) = await MediaUploadService.UploadFileAsync(file, "audio", _ => { }, CancellationToken.None);
            Assert.False(success);
            Assert.Equal("", url);
            Assert.NotEqual("", error);
        }
        finally
        {
            SettingsManager.Instance.AppServerUrl = saved;
        }
    }
}
