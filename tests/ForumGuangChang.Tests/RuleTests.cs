/*
 * Works the stores through their Instance singletons and checks persistence by building fresh
 * managers, which read the saved files; ContentRenderer is called statically on one bbcode text.
 * Each store test clears its store first, because the singletons are shared with the window tests.
 */
using ForumGuangChang.Services;
using ForumGuangChang.Utils;

namespace ForumGuangChang.Tests;

/// <summary>
/// The rules the jobs rest on: the favourite, history and block stores (each read back from disk as
/// a restart would) and ContentRenderer's reading of the forum's bbcode.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Favorites_ToggleAddsThenRemoves_NewestFirst_KeptOnDisk()
    {
        var favorites = FavoriteManager.Instance;
        favorites.Clear();
        // Toggle returns true when it adds and false when it removes. Entries are keyed by
        // community id as well as by id, so the same tid 5 in another community is a separate
        // favourite.
        Assert.True(favorites.ToggleThread("plugin_zhengdu", "5", "帖子", "阿兰"));
        Assert.True(favorites.TogglePost("plugin_zhengdu", "5", "77", "帖子 · 2楼", "小明", "摘录", 2));
        Assert.True(favorites.ToggleThread("plugin_other", "5", "别处的帖子", "某人"));
        // A post favourite is looked up by its post id, 77, so asking for post 5 finds nothing.
        Assert.False(favorites.IsFavorited("plugin_zhengdu", "post", "5"));

        var reloaded = new FavoriteManager();
        Assert.Equal(new[] { "别处的帖子", "帖子 · 2楼", "帖子" }, reloaded.GetFavorites().Select(f => f.Title));
        // The second-newest entry is the post: type post, its own id as TargetId, the thread id
        // and the floor.
        Assert.Equal(("post", "77", "5", 2), reloaded.GetFavorites().Select(f => (f.Type, f.TargetId, f.Tid, f.Floor)).ElementAt(1));

        // Toggling the thread again removes it. Remove then drops the newest entry, the other
        // community's thread, leaving only the post.
        Assert.False(favorites.ToggleThread("plugin_zhengdu", "5", "帖子", "阿兰"));
        favorites.Remove(favorites.GetFavorites()[0]);
        Assert.Equal(new[] { "帖子 · 2楼" }, new FavoriteManager().GetFavorites().Select(f => f.Title));
        favorites.Clear();
        Assert.Empty(new FavoriteManager().GetFavorites());
    }

    [Fact]
    public void History_ViewedAgainMovesToTop_KeptOnDisk()
    {
        var history = HistoryManager.Instance;
        history.ClearHistory();
        history.AddHistory("1", "一", "阿兰", "plugin_zhengdu");
        history.AddHistory("2", "二", "小明", "plugin_zhengdu");
        // Viewing tid 1 again moves it to the top instead of adding it twice, while the same tid
        // in another community is its own entry, giving 别处的一, 一, 二.
        history.AddHistory("1", "一", "阿兰", "plugin_zhengdu");
        history.AddHistory("1", "别处的一", "某人", "plugin_other");
        Assert.Equal(new[] { "别处的一", "一", "二" }, new HistoryManager().GetHistory().Select(h => h.Title));
        history.ClearHistory();
        Assert.Empty(new HistoryManager().GetHistory());
    }

    [Fact]
    public void Block_PerCommunity_UnblockAndClear_KeptOnDisk()
    {
        var block = BlockManager.Instance;
        block.ClearAll();
        block.BlockUser("3", "老张", "plugin_zhengdu");
        // Blocking the same user twice keeps one entry, so two users are stored. A block holds
        // only in its own community.
        block.BlockUser("3", "老张", "plugin_zhengdu");
        block.BlockUser("4", "某人", "plugin_zhengdu");
        var reloaded = new BlockManager();
        Assert.Equal(2, reloaded.GetBlockedUsers().Count);
        Assert.True(reloaded.IsBlocked("3", "plugin_zhengdu"));
        Assert.False(reloaded.IsBlocked("3", "plugin_other"));

        // Unblocking takes the user id together with the community id.
        block.UnblockUser("3", "plugin_zhengdu");
        Assert.Equal(new[] { "某人" }, new BlockManager().GetBlockedUsers().Select(u => u.Name));
        block.ClearAll();
        Assert.Empty(new BlockManager().GetBlockedUsers());
    }

    [Fact]
    public void ContentRenderer_BbcodeBecomesLinks_WithTheirKinds()
    {
        // One text holds each bbcode form: a labelled and an unlabelled url tag, an image, audio
        // with a label after the bar, a video without one, and a plain address.
        var content = "看 [url=https://a.example/x]说明[/url] 和 [url]https://b.example/y[/url]，" +
                      "[img]https://c.example/p.png[/img] [audio]https://d.example/s.mp3|歌[/audio] " +
                      "[video]https://e.example/v.mp4[/video] 还有 https://f.example/z";
        var bare = " https://g.example/t.mp3 https://h.example/m.mp4 https://www.opusdei.example/";
        // In html mode an image becomes a link labelled 查看图片 and an unlabelled video gets 视频.
        // Unlabelled url tags and plain addresses use the address as their text.
        Assert.Equal("看 <a href=\"https://a.example/x\">说明</a> 和 <a href=\"https://b.example/y\">https://b.example/y</a>，" +
                     "<a href=\"https://c.example/p.png\">查看图片</a> <audio src=\"https://d.example/s.mp3\">歌</audio> " +
                     "<video src=\"https://e.example/v.mp4\">视频</video> 还有 <a href=\"https://f.example/z\">https://f.example/z</a>",
            ContentRenderer.ProcessContent(content, "html"));

        // Links come out with the audio and video tags first, then the other links in text order.
        // The plain .mp3 and .mp4 addresses are classed as audio and video, and the last address
        // as a plain link.
        var links = ContentRenderer.ExtractLinks(content + bare, "html");
        Assert.Equal(new[]
        {
            ("https://d.example/s.mp3", "歌", "audio"), ("https://e.example/v.mp4", "视频", "video"),
            ("https://a.example/x", "说明", "link"), ("https://b.example/y", "https://b.example/y", "link"),
            ("https://c.example/p.png", "查看图片", "image"), ("https://f.example/z", "https://f.example/z", "link"),
            ("https://g.example/t.mp3", "https://g.example/t.mp3", "audio"), ("https://h.example/m.mp4", "https://h.example/m.mp4", "video"),
            ("https://www.opusdei.example/", "https://www.opusdei.example/", "link")
        }, links.Select(l => (l.Url, l.Description, l.IsAudio ? "audio" : l.IsVideo ? "video" : l.IsImage ? "image" : "link")));
    }
}
