// Stand-in for the forum's JSON API: users, boards, threads and posts held in memory, seeded from
// seed.json, and the answers to the calls that ZhengduPlugin makes, computed from that state.
using System.Text.Json;

namespace ForumGuangChang.Stubs;

public class ForumState
{
    private const int PageSize = 20;

    public List<User> Users { get; set; } = new();
    public List<Board> Boards { get; set; } = new();
    public List<ForumThread> Threads { get; set; } = new();

    /// <summary>
    /// auth → uid. A login hands out a new auth and ends the user's older one.
    /// </summary>
    private readonly Dictionary<string, int> _sessions = new();
    private readonly object _lock = new();
    private int _nextPid;

    public static ForumState Load(string seedPath)
    {
        var state = JsonSerializer.Deserialize<ForumState>(File.ReadAllText(seedPath),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var tid = 0;
        foreach (var thread in state.Threads)
        {
            thread.Tid = ++tid;
            foreach (var post in thread.Posts)
                post.Pid = ++state._nextPid;
        }
        return state;
    }

    public IResult Handle(string endpoint, Func<string, string> param)
    {
        lock (_lock)
        {
            if (param("format") != "json" || param("appkey") == "" || param("seckey") == "")
                return Fail("缺少 format、appkey 或 seckey 参数");
            if (endpoint == "user-login")
                return Login(param("email"), param("password"));
            if (!_sessions.TryGetValue(param("auth"), out var me))
                return Results.Json(new { status = 1001, message = "请先登录" });
            var user = Users.First(u => u.Uid == me);
            user.LastActive = DateTime.Now;
            var page = int.TryParse(param("page"), out var p) && p > 0 ? p : 1;
            return endpoint switch
            {
                "index-forumlist" => Ok(Boards.Select(b => new { fid = b.Fid.ToString(), name = b.Name })),
                "index-index" => ThreadList(SortForIndex(param("orderby")), page),
                "forum-index" => Boards.Any(b => b.Fid.ToString() == param("fid"))
                    ? ThreadList(Threads.Where(t => t.Fid.ToString() == param("fid"))
                        .OrderByDescending(t => t.Top).ThenByDescending(t => t.LastPost), page)
                    : Fail("板块不存在"),
                "thread-index" => ThreadPage(param("tid"), page),
                "post-thread" => PostThread(user, param("fid"), param("subject"), param("message")),
                "post-post" => PostReply(user, param("fid"), param("tid"), param("message")),
                "post-update" => UpdatePost(user, param("pid"), param("tid"), param("subject"), param("message")),
                "user-index" => Profile(param("uid")),
                "user-thread" => ThreadList(Threads.Where(t => t.Posts[0].Uid.ToString() == param("uid"))
                    .OrderByDescending(t => t.Dateline), page),
                "user-post" => ThreadList(Threads.Where(t => t.Posts.Skip(1).Any(x => x.Uid.ToString() == param("uid")))
                    .OrderByDescending(t => t.LastPost), page),
                _ => Fail("未知接口：" + endpoint)
            };
        }
    }

    /// <summary>
    /// An unknown account answers with the bare "%no" text line, a wrong password with a JSON failure.
    /// </summary>
    private IResult Login(string account, string password)
    {
        var user = Users.FirstOrDefault(u => u.Username == account || u.Email == account);
        if (user == null)
            return Results.Text("%no用户不存在");
        if (user.Password != password)
            return Fail("密码错误");
        foreach (var old in _sessions.Where(s => s.Value == user.Uid).Select(s => s.Key).ToList())
            _sessions.Remove(old);
        var auth = Guid.NewGuid().ToString("N");
        _sessions[auth] = user.Uid;
        user.LastActive = DateTime.Now;
        return Ok(new { user = new { uid = user.Uid.ToString(), auth, username = user.Username } });
    }

    private IEnumerable<ForumThread> SortForIndex(string orderby) => orderby switch
    {
        "dateline" => Threads.OrderByDescending(t => t.Dateline),
        "views" => Threads.OrderByDescending(t => t.Views),
        "replies" => Threads.OrderByDescending(t => t.Posts.Count),
        "digest" => Threads.Where(t => t.Digest != 0).OrderByDescending(t => t.LastPost),
        _ => Threads.OrderByDescending(t => t.LastPost)
    };

    private IResult ThreadList(IEnumerable<ForumThread> threads, int page) => Ok(new
    {
        threadlist = threads.Skip((page - 1) * PageSize).Take(PageSize).Select(t => new
        {
            tid = t.Tid.ToString(),
            subject = t.Subject,
            username = Name(t.Posts[0].Uid),
            uid = t.Posts[0].Uid.ToString(),
            lastpost_fmt = Format(t.LastPost),
            posts = t.Posts.Count,
            views = t.Views,
            top = t.Top,
            digest = t.Digest
        })
    });

    /// <summary>
    /// Each read counts a view.
    /// </summary>
    private IResult ThreadPage(string tid, int page)
    {
        var thread = Threads.FirstOrDefault(t => t.Tid.ToString() == tid);
        if (thread == null) return Fail("帖子不存在");
        thread.Views++;
        return Ok(new
        {
            thread = new
            {
                fid = thread.Fid.ToString(),
                subject = thread.Subject,
                uid = thread.Posts[0].Uid.ToString(),
                dateline_fmt = Format(thread.Dateline),
                posts = thread.Posts.Count,
                views = thread.Views
            },
            postlist = thread.Posts.Select((post, index) => (post, index)).Skip((page - 1) * PageSize).Take(PageSize)
                .Select(x => new
                {
                    pid = x.post.Pid.ToString(),
                    uid = x.post.Uid.ToString(),
                    username = Name(x.post.Uid),
                    message = x.post.Message,
                    sign = Users.First(u => u.Uid == x.post.Uid).Sign,
                    dateline_fmt = Format(x.post.Dateline),
                    floor = x.index + 1
                })
        });
    }

    private IResult PostThread(User user, string fid, string subject, string message)
    {
        var board = Boards.FirstOrDefault(b => b.Fid.ToString() == fid);
        if (board == null) return Fail("板块不存在");
        if (subject.Trim() == "") return Fail("标题不能为空");
        if (message.Trim() == "") return Fail("内容不能为空");
        var now = DateTime.Now;
        var thread = new ForumThread
        {
            Tid = Threads.Max(t => t.Tid) + 1, Fid = board.Fid, Subject = subject, Dateline = now,
            Posts = { new Post { Pid = ++_nextPid, Uid = user.Uid, Message = message, Dateline = now } }
        };
        Threads.Add(thread);
        return Ok(new { tid = thread.Tid.ToString() });
    }

    private IResult PostReply(User user, string fid, string tid, string message)
    {
        if (Boards.All(b => b.Fid.ToString() != fid)) return Fail("板块不存在");
        var thread = Threads.FirstOrDefault(t => t.Tid.ToString() == tid);
        if (thread == null) return Fail("帖子不存在");
        if (message.Trim() == "") return Fail("内容不能为空");
        var post = new Post { Pid = ++_nextPid, Uid = user.Uid, Message = message, Dateline = DateTime.Now };
        thread.Posts.Add(post);
        return Ok(new { pid = post.Pid.ToString() });
    }

    /// <summary>
    /// Only the author edits a post; editing an opening post also takes its thread's subject.
    /// </summary>
    private IResult UpdatePost(User user, string pid, string tid, string subject, string message)
    {
        var thread = Threads.FirstOrDefault(t => t.Posts.Any(p => p.Pid.ToString() == pid));
        if (thread == null) return Fail("回帖不存在");
        var post = thread.Posts.First(p => p.Pid.ToString() == pid);
        if (post.Uid != user.Uid) return Fail("只能编辑自己的帖子");
        if (message.Trim() == "") return Fail("内容不能为空");
        if (post == thread.Posts[0])
        {
            if (thread.Tid.ToString() != tid) return Fail("帖子不存在");
            if (subject.Trim() == "") return Fail("标题不能为空");
            thread.Subject = subject;
        }
        post.Message = message;
        return Ok("编辑成功");
    }

    private IResult Profile(string uid)
    {
        var user = Users.FirstOrDefault(u => u.Uid.ToString() == uid);
        if (user == null) return Fail("用户不存在");
        return Ok(new
        {
            uid = user.Uid.ToString(),
            username = user.Username,
            groupname = user.GroupName,
            threads = Threads.Count(t => t.Posts[0].Uid == user.Uid),
            myposts = Threads.Sum(t => t.Posts.Skip(1).Count(p => p.Uid == user.Uid)),
            credits = user.Credits,
            sign = user.Sign,
            regdate_fmt = Format(user.RegDate),
            lastactive_fmt = user.LastActive == default ? "" : Format(user.LastActive),
            isonline = _sessions.ContainsValue(user.Uid) ? 1 : 0
        });
    }

    private string Name(int uid) => Users.First(u => u.Uid == uid).Username;

    private static string Format(DateTime time) => time.ToString("yyyy-MM-dd HH:mm");

    private static IResult Ok(object message) => Results.Json(new { status = 1, message });

    private static IResult Fail(string message) => Results.Json(new { status = 0, message });
}

public class User
{
    public int Uid { get; set; }
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string GroupName { get; set; } = "";
    public string Sign { get; set; } = "";
    public int Credits { get; set; }
    public DateTime RegDate { get; set; }
    public DateTime LastActive { get; set; }
}

public class Board
{
    public int Fid { get; set; }
    public string Name { get; set; } = "";
}

public class ForumThread
{
    public int Tid { get; set; }
    public int Fid { get; set; }
    public string Subject { get; set; } = "";
    public DateTime Dateline { get; set; }
    public int Views { get; set; }
    public int Top { get; set; }
    public int Digest { get; set; }
    public List<Post> Posts { get; set; } = new();

    public DateTime LastPost => Posts[^1].Dateline;
}

public class Post
{
    public int Pid { get; set; }
    public int Uid { get; set; }
    public string Message { get; set; } = "";
    public DateTime Dateline { get; set; }
}
