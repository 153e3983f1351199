using System.Collections.Generic;
using System.Threading.Tasks;
using ForumGuangChang.Models;

namespace ForumGuangChang.Services;

/// <summary>
/// 论坛插件统一接口 — 所有支持的论坛必须实现此接口
/// </summary>
public interface IForumPlugin
{
    /// <summary>
    /// 插件标识符
    /// </summary>
    string PluginId { get; }

    /// <summary>
    /// 插件显示名称
    /// </summary>
    string PluginName { get; }

    /// <summary>
    /// 论坛域名
    /// </summary>
    string Domain { get; }

    /// <summary>
    /// 账户输入提示（如 "用户名", "邮箱或昵称"）
    /// </summary>
    string AccountHint { get; }

    /// <summary>
    /// 是否需要登录
    /// </summary>
    bool RequiresLogin { get; }

    /// <summary>
    /// 是否支持个人中心
    /// </summary>
    bool SupportsUserCenter { get; }

    /// <summary>
    /// 是否支持用户中心的“查看动态”功能
    /// </summary>
    bool SupportsUserThreads { get; }

    /// <summary>
    /// 是否支持用户中心的“查看回帖”功能
    /// </summary>
    bool SupportsUserPosts { get; }

    /// <summary>
    /// 是否支持好友功能
    /// </summary>
    bool SupportsFriends { get; }

    /// <summary>
    /// 是否支持粉丝功能
    /// </summary>
    bool SupportsFans { get; }

    /// <summary>
    /// 是否支持关注功能
    /// </summary>
    bool SupportsFollow { get; }

    /// <summary>
    /// 是否支持回复分页
    /// </summary>
    bool SupportsReplyPagination { get; }

    /// <summary>
    /// 是否支持添加好友
    /// </summary>
    bool SupportsAddFriend { get; }

    /// <summary>
    /// 是否支持每日签到
    /// </summary>
    bool SupportsCheckIn { get; }

    /// <summary>
    /// 是否支持短信登录（手机号验证码）
    /// </summary>
    bool SupportsSmsLogin { get; }

    /// <summary>
    /// 当前登录用户UID
    /// </summary>
    string CurrentUid { get; }

    // ==================== 认证 ====================

    /// <summary>
    /// 检查当前是否已登录
    /// </summary>
    Task<bool> IsLogin();

    /// <summary>
    /// 使用账户和密码登录
    /// </summary>
    Task<bool> Login(string account, string credential);

    /// <summary>
    /// 发送短信验证码
    /// </summary>
    /// <param name="phone">手机号</param>
    /// <returns>是否发送成功</returns>
    Task<bool> SendSmsCode(string phone);

    /// <summary>
    /// 使用手机号验证码登录
    /// </summary>
    /// <param name="phone">手机号</param>
    /// <param name="code">验证码</param>
    /// <returns>是否登录成功</returns>
    Task<bool> LoginWithSms(string phone, string code);

    /// <summary>
    /// 登出
    /// </summary>
    Task Logout();

    // ==================== 帖子列表 ====================

    /// <summary>
    /// 获取所有可用论坛列表
    /// </summary>
    Task<List<ForumInfo>> GetHomeForums();

    /// <summary>
    /// 获取指定板块的帖子列表
    /// </summary>
    Task<List<ThreadItem>> GetThreadList(string fid, int page);

    // ==================== 帖子详情 ====================

    /// <summary>
    /// 获取帖子详情及首页回复
    /// </summary>
    Task<ThreadDetail?> GetThreadDetail(string tid);

    /// <summary>
    /// 加载指定页的回复（用于分页或加载更多）
    /// </summary>
    Task<List<PostItem>> LoadMoreReplies(string tid, int page);

    // ==================== 发帖与回复 ====================

    /// <summary>
    /// 发表回复
    /// </summary>
    Task<bool> ReplyThread(string tid, string content);

    /// <summary>
    /// 发表主题帖
    /// </summary>
    Task<bool> PostThread(string fid, string title, string content, string tag);

    /// <summary>
    /// 编辑主题帖
    /// </summary>
    Task<bool> EditThread(string tid, string title, string content);

    /// <summary>
    /// 编辑回复
    /// </summary>
    Task<bool> EditPost(string pid, string content);

    /// <summary>
    /// 删除主题帖
    /// </summary>
    Task<bool> DeleteThread(string tid);

    // ==================== 个人中心 ====================

    /// <summary>
    /// 获取用户资料
    /// </summary>
    Task<UserProfile?> GetUserProfile(string uid);

    /// <summary>
    /// 获取用户发表的帖子（动态）
    /// </summary>
    Task<List<ThreadItem>> GetUserThreads(string uid, int page);

    /// <summary>
    /// 获取用户回复的帖子
    /// </summary>
    Task<List<ThreadItem>> GetUserPosts(string uid, int page);

    // ==================== 格式化工具 ====================

    /// <summary>
    /// 格式化音频链接为可插入内容
    /// </summary>
    string FormatAudio(string url, string desc);

    /// <summary>
    /// 格式化附件链接为可插入内容
    /// </summary>
    string FormatLink(string url, string desc);
}
