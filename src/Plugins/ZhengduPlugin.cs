/*
 * Implements the forum plugin contract against a remote forum API that answers either with JSON or
 * with short status lines that start with "%". Every public call goes through ApiGet or ApiPost.
 * These merge the common format, key and auth parameters, wait two seconds, send the request, and
 * run the body through ParseResponse, which turns both styles into an object with status and
 * message. Callers then check IsSuccess and let CheckAuth turn a 1001 status into a cleared
 * session and a login error. The message payload is mapped into the shared models with ToStrSafe
 * and ToIntSafe, which do not throw on missing or mistyped fields. Login must run first for calls
 * that depend on the stored auth token and user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ForumGuangChang.Models;
using ForumGuangChang.Services;

namespace ForumGuangChang.Plugins;

public class ZhengduPlugin : IForumPlugin
{
    /// <summary>
    /// Read once when the instance is created, so a later change to the setting does not reach this
    /// plugin object.
    /// </summary>
    private readonly string _baseUrl = Utils.SettingsManager.Instance.ZhengduBaseUrl;
    private readonly string _appKey = "YOUR_APP_KEY";
    private readonly string _secretKey = "YOUR_SECRET_KEY";
    /// <summary>
    /// Session token set by Login. While it is empty, CommonParams leaves auth out of every
    /// request. Logout and CheckAuth clear it.
    /// </summary>
    private string _auth = "";
    /// <summary>
    /// User id set by Login. Post author ids are compared against it to decide ownership and edit
    /// rights.
    /// </summary>
    private string _currentUid = "";
    private readonly HttpClient _httpClient;

    public string PluginId => "plugin_zhengdu";
    public string PluginName => "争渡论坛";
    public string Domain => "zd.hk";
    public string AccountHint => "用户名";
    /// <summary>
    /// Capability flags read by callers. SupportsSmsLogin is false, and the SMS methods at the end
    /// of the class throw.
    /// </summary>
    public bool RequiresLogin => true;
    public bool SupportsUserCenter => true;
    public bool SupportsUserThreads => true;
    public bool SupportsUserPosts => true;
    public bool SupportsFriends => false;
    public bool SupportsFans => false;
    public bool SupportsFollow => false;
    public bool SupportsReplyPagination => true;
    public bool SupportsAddFriend => false;
    public bool SupportsCheckIn => false;
    public bool SupportsSmsLogin => false;
    public string CurrentUid => _currentUid;

    /// <summary>
    /// Each instance owns one HttpClient with a 30-second timeout. The mobile browser User-Agent is
    /// sent on every request.
    /// </summary>
    public ZhengduPlugin()
    {
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        _httpClient.DefaultRequestHeaders.Add("User-Agent",
            "Mozilla/5.0 (Linux; Android 13; SM-G998B) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/116.0.0.0 Mobile Safari/537.36");
    }

    /// <summary>
    /// Builds a new dictionary on every call, so callers can add keys without touching shared
    /// state. Auth is included only when requested and a token exists.
    /// </summary>
    private Dictionary<string, string> CommonParams(bool needAuth = true)
    {
        var p = new Dictionary<string, string>
        {
            ["format"] = "json",
            ["appkey"] = _appKey,
            ["seckey"] = _secretKey
        };
        if (needAuth && !string.IsNullOrEmpty(_auth))
            p["auth"] = _auth;
        return p;
    }

    /// <summary>
    /// Extra parameters overwrite common ones that have the same key. Every key and value is
    /// escaped, and a null value is sent as empty. Pairs are joined with &amp; in the dictionary's
    /// enumeration order.
    /// </summary>
    private string BuildUrl(string path, Dictionary<string, string> extraParams, bool needAuth = true)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(_baseUrl).Append(path).Append("?");
        var all = CommonParams(needAuth);
        foreach (var kv in extraParams)
            all[kv.Key] = kv.Value;
        bool first = true;
        foreach (var kv in all)
        {
            if (!first) sb.Append("&");
            first = false;
            sb.Append(Uri.EscapeDataString(kv.Key)).Append("=").Append(Uri.EscapeDataString(kv.Value ?? ""));
        }
        return sb.ToString();
    }

    private async Task<System.Text.Json.JsonElement> ApiGet(string path,
        Dictionary<string, string>? extraParams = null, bool needAuth = true)
    {
        // Thread.Sleep holds the calling thread for two seconds before each request, so every API
        // call takes at least that long.
        Thread.Sleep(2000);
        var url = BuildUrl(path, extraParams ?? new Dictionary<string, string>(), needAuth);
        // The HTTP status code is not checked. The body is parsed whatever the code, so a non-JSON
        // error body makes the JSON parser throw to the caller.
        var response = await _httpClient.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        return ParseResponse(body);
    }

    private async Task<System.Text.Json.JsonElement> ApiPost(string path,
        Dictionary<string, string>? extraParams = null, bool needAuth = true)
    {
        Thread.Sleep(2000);
        var all = CommonParams(needAuth);
        if (extraParams != null)
            foreach (var kv in extraParams)
                all[kv.Key] = kv.Value;
        // Sends the same merged parameters as a form-encoded body instead of a query string.
        // Extras override common keys, as in BuildUrl.
        var content = new FormUrlEncodedContent(all);
        var response = await _httpClient.PostAsync(_baseUrl + path, content);
        var body = await response.Content.ReadAsStringAsync();
        return ParseResponse(body);
    }

    /// <summary>
    /// Normalises both response styles into one JSON object. A "%" status line maps "%ok" and
    /// "%success" to status 1 and any other prefix to 0. The text after the prefix becomes the
    /// message, so "%failed bad" gives status 0 and message " bad".
    /// </summary>
    private System.Text.Json.JsonElement ParseResponse(string body)
    {
        // The prefix test runs on the untrimmed body, so a status line with leading whitespace
        // goes to the JSON parser instead.
        if (body.StartsWith("%"))
        {
            var trimmed = body.Trim();
            string status = (trimmed.StartsWith("%ok") || trimmed.StartsWith("%success")) ? "1" : "0";
            string content = "";
            // A "%" prefix that matches none of these branches leaves the message empty, with
            // status 0.
            if (trimmed.StartsWith("%ok")) content = trimmed.Substring(3);
            else if (trimmed.StartsWith("%success")) content = trimmed.Substring(8);
            else if (trimmed.StartsWith("%no")) content = trimmed.Substring(3);
            else if (trimmed.StartsWith("%failed")) content = trimmed.Substring(7);
            else if (trimmed.StartsWith("%err")) content = trimmed.Substring(4);

            // Serialize quotes and escapes the message, so the built JSON stays valid for any
            // text, including quotes and newlines.
            var json = "{\"status\": " + status + ", \"message\": " +
                       System.Text.Json.JsonSerializer.Serialize(content) + "}";
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Clone detaches the element from the document, which the using declaration disposes
            // when the method returns.
            return doc.RootElement.Clone();
        }

        using var jsonDoc = System.Text.Json.JsonDocument.Parse(body);
        return jsonDoc.RootElement.Clone();
    }

    /// <summary>
    /// Status is compared as text, so a numeric 1 or 1.0 and a string "1" all count as success. A
    /// non-object response or a missing status counts as failure.
    /// </summary>
    private bool IsSuccess(System.Text.Json.JsonElement result)
    {
        if (result.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
        if (!result.TryGetProperty("status", out var statusEl)) return false;
        var s = statusEl.ToString();
        return s == "1" || s == "1.0" || s == "\"1\"";
    }

    private string GetMessage(System.Text.Json.JsonElement result)
    {
        if (result.ValueKind == System.Text.Json.JsonValueKind.Object &&
            result.TryGetProperty("message", out var msgEl))
            return msgEl.ToString() ?? "未知错误";
        return "未知错误";
    }

    /// <summary>
    /// Only status 1001 is treated as an expired session. The token is dropped, so later requests
    /// go out without auth, and this throw replaces the caller's own error. Any other status
    /// returns normally.
    /// </summary>
    private void CheckAuth(System.Text.Json.JsonElement result)
    {
        if (result.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (result.TryGetProperty("status", out var statusEl) &&
                statusEl.ToString() == "1001")
            {
                _auth = "";
                throw new Exception("请先登录");
            }
        }
    }

    /// <summary>
    /// Non-integer numbers are truncated toward zero through double, so 3.9 gives 3. Numeric
    /// strings are parsed the same way, trying int first and then double. Any other kind, including
    /// null and booleans, gives 0.
    /// </summary>
    private int ToIntSafe(System.Text.Json.JsonElement el)
    {
        if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            if (el.TryGetInt32(out int v)) return v;
            return (int)el.GetDouble();
        }

        if (el.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var s = el.GetString() ?? "";
            if (int.TryParse(s, out int v)) return v;
            if (double.TryParse(s, out double d)) return (int)d;
        }

        return 0;
    }

    /// <summary>
    /// Returns 0 when the parent is not an object (a default element included) or lacks the
    /// property.
    /// </summary>
    private int ToIntSafe(System.Text.Json.JsonElement parent, string propertyName)
    {
        if (parent.ValueKind != System.Text.Json.JsonValueKind.Object) return 0;
        if (parent.TryGetProperty(propertyName, out var el))
            return ToIntSafe(el);
        return 0;
    }

    /// <summary>
    /// Strings are unwrapped. Other kinds fall back to JsonElement.ToString, so a nested object
    /// comes back as its raw JSON text.
    /// </summary>
    private string ToStrSafe(System.Text.Json.JsonElement el)
    {
        if (el.ValueKind == System.Text.Json.JsonValueKind.String) return el.GetString() ?? "";
        if (el.ValueKind == System.Text.Json.JsonValueKind.Number) return el.ToString();
        return el.ToString() ?? "";
    }

    /// <summary>
    /// Returns empty when the parent is not an object or lacks the property. This lets callers pass
    /// a default element left by a failed lookup.
    /// </summary>
    private string ToStrSafe(System.Text.Json.JsonElement parent, string propertyName)
    {
        if (parent.ValueKind != System.Text.Json.JsonValueKind.Object) return "";
        if (parent.TryGetProperty(propertyName, out var el))
            return ToStrSafe(el);
        return "";
    }

    /// <summary>
    /// Without a token it returns false and sends nothing. Otherwise it fetches the current user's
    /// profile and treats a failed status or any exception as logged out.
    /// </summary>
    public async Task<bool> IsLogin()
    {
        if (string.IsNullOrEmpty(_auth)) return false;
        try
        {
            var result = await ApiGet("user-index.htm",
                new Dictionary<string, string> { ["uid"] = _currentUid }, true);
            return IsSuccess(result);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The account goes in the email field, and no auth is sent, so a stale token is not attached.
    /// Success must carry message.user with a non-empty auth. That token and the uid are stored for
    /// all later calls, and any other shape throws.
    /// </summary>
    public async Task<bool> Login(string account, string credential)
    {
        var result = await ApiPost("user-login.htm",
            new Dictionary<string, string> { ["email"] = account, ["password"] = credential },
            needAuth: false);

        if (!IsSuccess(result))
            throw new Exception(GetMessage(result));

        if (!result.TryGetProperty("message", out var msgEl))
            throw new Exception("登录返回数据异常");

        if (msgEl.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new Exception("登录返回数据异常");

        if (!msgEl.TryGetProperty("user", out var userEl))
            throw new Exception("登录返回数据异常");

        _auth = ToStrSafe(userEl, "auth");
        if (string.IsNullOrEmpty(_auth))
            throw new Exception("未获取到auth");

        // The uid is not validated. If it is empty, ownership checks never match.
        _currentUid = ToStrSafe(userEl, "uid");
        return true;
    }

    /// <summary>
    /// Clears local state only; nothing is sent to the server.
    /// </summary>
    public async Task Logout()
    {
        _auth = "";
        _currentUid = "";
        await Task.CompletedTask;
    }

    /// <summary>
    /// Five built-in entries come first, with fid "0" or a "0_" prefix, which GetThreadList turns
    /// into sort orders on the site index. Real forums from the API follow, skipping entries that
    /// lack a fid or name. Any failure is swallowed, so the built-in entries are returned even when
    /// the request fails.
    /// </summary>
    public async Task<List<ForumInfo>> GetHomeForums()
    {
        var forums = new List<ForumInfo>();
        forums.Add(new ForumInfo { Fid = "0", Name = "最新回复" });
        forums.Add(new ForumInfo { Fid = "0_new", Name = "最新发表" });
        forums.Add(new ForumInfo { Fid = "0_views", Name = "最多浏览" });
        forums.Add(new ForumInfo { Fid = "0_replies", Name = "最多回帖" });
        forums.Add(new ForumInfo { Fid = "0_digest", Name = "精华帖" });

        try
        {
            var result = await ApiGet("index-forumlist.htm", needAuth: true);
            if (IsSuccess(result) && result.TryGetProperty("message", out var msgEl) &&
                msgEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in msgEl.EnumerateArray())
                {
                    var fid = ToStrSafe(item, "fid");
                    var name = ToStrSafe(item, "name");
                    if (!string.IsNullOrEmpty(fid) && !string.IsNullOrEmpty(name))
                        forums.Add(new ForumInfo { Fid = fid, Name = name });
                }
            }
        }
        catch { }

        return forums;
    }

    public async Task<List<ThreadItem>> GetThreadList(string fid, int page)
    {
        string path;
        Dictionary<string, string> extra;

        // Built-in fids query index-index.htm with an orderby, so "0_views" sorts by views. "0"
        // and any unrecognised "0_" value fall back to lastpost. Every other fid lists that forum.
        if (fid == "0" || fid.StartsWith("0_"))
        {
            string orderby = fid switch
            {
                "0_new" => "dateline",
                "0_views" => "views",
                "0_replies" => "replies",
                "0_digest" => "digest",
                _ => "lastpost"
            };
            path = "index-index.htm";
            extra = new Dictionary<string, string>
            {
                ["orderby"] = orderby,
                ["page"] = page.ToString()
            };
        }
        else
        {
            path = "forum-index.htm";
            extra = new Dictionary<string, string>
            {
                ["fid"] = fid,
                ["page"] = page.ToString()
            };
        }

        var result = await ApiGet(path, extra);
        // On failure CheckAuth runs first, so an expired session throws the login message instead
        // of the server's text.
        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }

        if (!result.TryGetProperty("message", out var msgEl))
            throw new Exception("返回数据异常");
        if (msgEl.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new Exception("返回数据异常");
        // A missing or non-array threadlist is returned as an empty page, not an error.
        if (!msgEl.TryGetProperty("threadlist", out var threadlist) ||
            threadlist.ValueKind != System.Text.Json.JsonValueKind.Array)
            return new List<ThreadItem>();

        var threads = new List<ThreadItem>();
        foreach (var t in threadlist.EnumerateArray())
        {
            var subject = ToStrSafe(t, "subject");
            // Rows without a subject are dropped, so a page can hold fewer items than the server
            // sent.
            if (string.IsNullOrEmpty(subject)) continue;

            // The post count includes the opening post, so replies are posts minus one, floored at
            // zero: posts 5 gives 4, posts 0 gives 0. PostTime takes the last-reply time.
            threads.Add(new ThreadItem
            {
                Tid = ToStrSafe(t, "tid"),
                Title = subject,
                Author = ToStrSafe(t, "username"),
                AuthorId = ToStrSafe(t, "uid"),
                PostTime = ToStrSafe(t, "lastpost_fmt"),
                ReplyCount = Math.Max(0, ToIntSafe(t, "posts") - 1),
                ViewCount = ToIntSafe(t, "views"),
                IsTop = ToIntSafe(t, "top") != 0,
                IsEssence = ToIntSafe(t, "digest") != 0
            });
        }
        return threads;
    }

    /// <summary>
    /// Loads page 1 only; later pages come from LoadMoreReplies. A missing thread or postlist
    /// becomes a default element, which the Safe helpers read as empty or zero.
    /// </summary>
    public async Task<ThreadDetail> GetThreadDetail(string tid)
    {
        var result = await ApiGet("thread-index.htm",
            new Dictionary<string, string> { ["tid"] = tid, ["page"] = "1" });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }

        if (!result.TryGetProperty("message", out var msgEl))
            throw new Exception("返回数据异常");
        if (msgEl.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new Exception("返回数据异常");

        var thread = msgEl.TryGetProperty("thread", out var threadEl) ? threadEl : default;
        var postlist = msgEl.TryGetProperty("postlist", out var plEl) ? plEl : default;

        var fid = ToStrSafe(thread, "fid");

        var posts = new List<PostItem>();
        int index = 0;
        if (postlist.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var p in postlist.EnumerateArray())
            {
                var pid = ToStrSafe(p, "pid");
                var uid = ToStrSafe(p, "uid");
                // Requiring a non-empty current uid stops posts with an empty uid from counting as
                // the user's own while logged out.
                bool isOwn = (uid == _currentUid && !string.IsNullOrEmpty(_currentUid));
                var message = ToStrSafe(p, "message");
                var sign = ToStrSafe(p, "sign");
                // A signature is appended after a "\n---\n" separator, so message "hi" and sign
                // "bye" give "hi\n---\nbye".
                var fullContent = string.IsNullOrEmpty(sign) ? message : message + "\n---\n" + sign;

                // The first entry is treated as the opening post, with floor 0 and IsAuthor true.
                // The rest take the server floor. Own posts are editable, deletion is never
                // offered, and content is marked html.
                posts.Add(new PostItem
                {
                    Pid = pid,
                    Author = ToStrSafe(p, "username"),
                    AuthorId = uid,
                    PostTime = ToStrSafe(p, "dateline_fmt"),
                    Content = fullContent,
                    Floor = index == 0 ? 0 : ToIntSafe(p, "floor"),
                    IsAuthor = index == 0,
                    IsOwn = isOwn,
                    CanEdit = isOwn,
                    CanDelete = false,
                    ContentFormat = "html"
                });
                index++;
            }
        }

        // Thread edit rights follow ownership of the opening post. With no posts the thread is not
        // editable.
        var isThreadOwn = posts.Count > 0 && posts[0].IsOwn;

        // With no posts the author falls back to the fixed anonymous label, and the content to
        // empty.
        return new ThreadDetail
        {
            Tid = tid,
            Title = ToStrSafe(thread, "subject"),
            Author = posts.Count > 0 ? posts[0].Author : "匿名",
            AuthorId = ToStrSafe(thread, "uid"),
            PostTime = ToStrSafe(thread, "dateline_fmt"),
            Content = posts.Count > 0 ? posts[0].Content : "",
            Fid = fid,
            ReplyCount = Math.Max(0, ToIntSafe(thread, "posts") - 1),
            ViewCount = ToIntSafe(thread, "views"),
            Posts = posts,
            CanEdit = isThreadOwn,
            CanDelete = false
        };
    }

    /// <summary>
    /// Sends the same request as GetThreadDetail for any page, but no entry is marked as the
    /// opening post.
    /// </summary>
    public async Task<List<PostItem>> LoadMoreReplies(string tid, int page)
    {
        var result = await ApiGet("thread-index.htm",
            new Dictionary<string, string> { ["tid"] = tid, ["page"] = page.ToString() });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }

        if (!result.TryGetProperty("message", out var msgEl))
            throw new Exception("返回数据异常");
        if (msgEl.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new Exception("返回数据异常");

        if (!msgEl.TryGetProperty("postlist", out var postlist) ||
            postlist.ValueKind != System.Text.Json.JsonValueKind.Array)
            return new List<PostItem>();

        var posts = new List<PostItem>();
        int index = 0;
        foreach (var p in postlist.EnumerateArray())
        {
            var pid = ToStrSafe(p, "pid");
            var uid = ToStrSafe(p, "uid");
            bool isOwn = (uid == _currentUid && !string.IsNullOrEmpty(_currentUid));
            var message = ToStrSafe(p, "message");
            var sign = ToStrSafe(p, "sign");
            var fullContent = string.IsNullOrEmpty(sign) ? message : message + "\n---\n" + sign;
            int floor = ToIntSafe(p, "floor");
            // If the server gives no positive floor, one is derived assuming 20 posts per page:
            // page 3, index 4 gives (3-1)*20+4+1 = 45.
            if (floor <= 0)
                floor = (page - 1) * 20 + index + 1;

            posts.Add(new PostItem
            {
                Pid = pid,
                Author = ToStrSafe(p, "username"),
                AuthorId = uid,
                PostTime = ToStrSafe(p, "dateline_fmt"),
                Content = fullContent,
                Floor = floor,
                IsAuthor = false,
                IsOwn = isOwn,
                CanEdit = isOwn,
                CanDelete = false,
                ContentFormat = "html"
            });
            index++;
        }
        return posts;
    }

    /// <summary>
    /// Fetches the thread first only to learn its forum id, which costs a second delayed request.
    /// An empty fid falls back to "1", and errors from that fetch propagate.
    /// </summary>
    public async Task<bool> ReplyThread(string tid, string content)
    {
        var detail = await GetThreadDetail(tid);
        string fid = string.IsNullOrEmpty(detail.Fid) ? "1" : detail.Fid;

        var result = await ApiPost("post-post.htm",
            new Dictionary<string, string> { ["fid"] = fid, ["tid"] = tid, ["message"] = content });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }
        return true;
    }

    /// <summary>
    /// Sends only the forum id, subject and message. A failure goes through CheckAuth like the
    /// other writes.
    /// </summary>
    public async Task<bool> PostThread(string fid, string title, string content, string tag)
    {
        var result = await ApiPost("post-thread.htm",
            new Dictionary<string, string>
            {
                ["fid"] = fid,
                ["subject"] = title,
                ["message"] = content
            });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }
        return true;
    }

    /// <summary>
    /// Edits the opening post. Its pid is taken from page 1 of the thread, and a thread with no
    /// posts throws before any update is sent.
    /// </summary>
    public async Task<bool> EditThread(string tid, string title, string content)
    {
        var detail = await GetThreadDetail(tid);
        var mainPid = detail.Posts.FirstOrDefault()?.Pid;
        if (mainPid == null)
            throw new Exception("无法获取帖子ID");

        var result = await ApiPost("post-update.htm",
            new Dictionary<string, string>
            {
                ["pid"] = mainPid,
                ["tid"] = tid,
                ["subject"] = title,
                ["message"] = content
            });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }
        return true;
    }

    /// <summary>
    /// Updates one post by pid with new message text and no subject or tid.
    /// </summary>
    public async Task<bool> EditPost(string pid, string content)
    {
        var result = await ApiPost("post-update.htm",
            new Dictionary<string, string> { ["pid"] = pid, ["message"] = content });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }
        return true;
    }

    /// <summary>
    /// Always fails with NotSupportedException after a completed await.
    /// </summary>
    public async Task<bool> DeleteThread(string tid)
    {
        await Task.CompletedTask;
        throw new NotSupportedException("争渡论坛暂不支持删除帖子");
    }

    /// <summary>
    /// If message is not an object, the Safe helpers fill the profile with empty strings and zeros
    /// rather than throwing. Online status accepts "1", "true" or "1.0" as text.
    /// </summary>
    public async Task<UserProfile> GetUserProfile(string uid)
    {
        var result = await ApiGet("user-index.htm",
            new Dictionary<string, string> { ["uid"] = uid });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }

        if (!result.TryGetProperty("message", out var msgEl))
            throw new Exception("用户不存在");

        return new UserProfile
        {
            Uid = ToStrSafe(msgEl, "uid"),
            Username = ToStrSafe(msgEl, "username"),
            GroupName = ToStrSafe(msgEl, "groupname"),
            Threads = ToIntSafe(msgEl, "threads"),
            Posts = ToIntSafe(msgEl, "myposts"),
            Credits = ExtractCredits(msgEl),
            Follows = ToIntSafe(msgEl, "follows"),
            Followeds = ToIntSafe(msgEl, "followeds"),
            Sign = ToStrSafe(msgEl, "sign"),
            RegDate = ToStrSafe(msgEl, "regdate_fmt"),
            LastActive = ToStrSafe(msgEl, "lastactive_fmt"),
            IsOnline = IsOnlineStr(ToStrSafe(msgEl, "isonline")),
            IsFollowing = ToIntSafe(msgEl, "followstatus") != 0,
            AttendanceNum = ToIntSafe(msgEl, "attendancenum"),
            AttendanceCredits = ToIntSafe(msgEl, "attendancecredits")
        };
    }

    private bool IsOnlineStr(string s) => s == "1" || s == "true" || s == "1.0";

    /// <summary>
    /// Returns the first positive value in this order: credits, extcredits, extcredits1.value when
    /// extcredits1 is an object, extcredits1 as a number, score, point. If none is positive it
    /// returns attendancecredits, which may be zero. Example: credits 0 and extcredits "12" give
    /// 12.
    /// </summary>
    private int ExtractCredits(System.Text.Json.JsonElement el)
    {
        int v = ToIntSafe(el, "credits");
        if (v > 0) return v;
        v = ToIntSafe(el, "extcredits");
        if (v > 0) return v;
        if (el.TryGetProperty("extcredits1", out var ec1) &&
            ec1.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            v = ToIntSafe(ec1, "value");
            if (v > 0) return v;
        }
        v = ToIntSafe(el, "extcredits1");
        if (v > 0) return v;
        v = ToIntSafe(el, "score");
        if (v > 0) return v;
        v = ToIntSafe(el, "point");
        if (v > 0) return v;
        return ToIntSafe(el, "attendancecredits");
    }

    /// <summary>
    /// User threads and user posts use different endpoints but share ParseUserThreadList, so posts
    /// also come back as ThreadItem rows.
    /// </summary>
    public async Task<List<ThreadItem>> GetUserThreads(string uid, int page)
    {
        var result = await ApiGet("user-thread.htm",
            new Dictionary<string, string> { ["uid"] = uid, ["page"] = page.ToString() });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }
        return ParseUserThreadList(result);
    }

    public async Task<List<ThreadItem>> GetUserPosts(string uid, int page)
    {
        var result = await ApiGet("user-post.htm",
            new Dictionary<string, string> { ["uid"] = uid, ["page"] = page.ToString() });

        if (!IsSuccess(result))
        {
            CheckAuth(result);
            throw new Exception(GetMessage(result));
        }
        return ParseUserThreadList(result);
    }

    /// <summary>
    /// Accepts message either as an object holding threadlist or as the array itself; any other
    /// shape gives an empty list. Rows need a subject, and the top and essence flags are not read
    /// here.
    /// </summary>
    private List<ThreadItem> ParseUserThreadList(System.Text.Json.JsonElement result)
    {
        var threads = new List<ThreadItem>();
        if (!result.TryGetProperty("message", out var msgEl))
            return threads;

        System.Text.Json.JsonElement threadsEl;
        if (msgEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (!msgEl.TryGetProperty("threadlist", out threadsEl))
                return threads;
        }
        else if (msgEl.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            threadsEl = msgEl;
        }
        else
            return threads;

        if (threadsEl.ValueKind != System.Text.Json.JsonValueKind.Array)
            return threads;

        foreach (var t in threadsEl.EnumerateArray())
        {
            var subject = ToStrSafe(t, "subject");
            if (string.IsNullOrEmpty(subject)) continue;

            threads.Add(new ThreadItem
            {
                Tid = ToStrSafe(t, "tid"),
                Title = subject,
                Author = ToStrSafe(t, "username"),
                AuthorId = ToStrSafe(t, "uid"),
                PostTime = ToStrSafe(t, "lastpost_fmt"),
                ReplyCount = Math.Max(0, ToIntSafe(t, "posts") - 1),
                ViewCount = ToIntSafe(t, "views")
            });
        }
        return threads;
    }

    /// <summary>
    /// Bracket tags with the URL and description separated by |, so FormatAudio("a.mp3", "x") gives
    /// [audio]a.mp3|x[/audio].
    /// </summary>
    public string FormatAudio(string url, string desc) => $"[audio]{url}|{desc}[/audio]";
    public string FormatLink(string url, string desc) => $"[url={url}]{desc}[/url]";

    /// <summary>
    /// Both SMS members throw NotSupportedException, which matches SupportsSmsLogin being false.
    /// </summary>
    public Task<bool> SendSmsCode(string phone) => throw new NotSupportedException();
    public Task<bool> LoginWithSms(string phone, string code) => throw new NotSupportedException();
}
