/*
 * Turns post text with [audio], [video], [img] and [url] tags and bare http(s) URLs into simple
 * audio, video and anchor HTML, then scans that HTML to build LinkItem entries flagged as audio,
 * image or video. ExtractLinks runs ProcessContent first, so its patterns only need to match the
 * markup ProcessContent writes. Neither method reads its format argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ForumGuangChang.Models;

namespace ForumGuangChang.Utils;

public static class ContentRenderer
{
    /// <summary>
    /// Extensions are stored without the leading dot and compared case-insensitively; ExtractLinks
    /// uses these sets to classify anchor links.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "mp3", "m4a", "wav", "ogg", "aac", "flac", "wma", "amr", "opus", "m4b" };
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "jpg", "jpeg", "png", "gif", "webp", "bmp", "heic", "svg" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "mp4", "avi", "mov", "mkv", "webm", "3gp", "flv", "ts", "m4v", "mpg", "mpeg", "wmv", "rm", "rmvb" };

    // BBCode patterns
    private static readonly Regex AudioBBCode = new(@"\[audio\](.*?)\[/audio\]", RegexOptions.IgnoreCase);
    private static readonly Regex VideoBBCode = new(@"\[video\](.*?)\[/video\]", RegexOptions.IgnoreCase);
    private static readonly Regex ImgBBCode = new(@"\[img\](.*?)\[/img\]", RegexOptions.IgnoreCase);
    private static readonly Regex UrlBBCode = new(@"\[url=([^\]]+)\](.*?)\[/url\]", RegexOptions.IgnoreCase);
    private static readonly Regex SimpleUrlBBCode = new(@"\[url\](.*?)\[/url\]", RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookbehind rejects a URL right after a quote, '=' or '&gt;', so the src, href and link
    /// text written by the earlier tag replacements are not wrapped a second time.
    /// </summary>
    private static readonly Regex BareUrl = new(@"(?<![""'=>])(https?://[\w\-.~:/?#\[\]@!$&'()*+,;=%]+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The order matters: every tag pass runs before the bare-URL pass, so URLs already placed
    /// inside generated tags are skipped by BareUrl's lookbehind.
    /// </summary>
    public static string ProcessContent(string content, string format)
    {
        var result = content;

        // [audio]url|caption[/audio]
        result = AudioBBCode.Replace(result, m =>
        {
            var inner = m.Groups[1].Value;
            // Splitting into at most two parts keeps any later pipes in the caption; for example,
            // "a.mp3|x|y" gives the URL "a.mp3" and the caption "x|y". With no pipe, the default
            // caption is used.
            var parts = inner.Split('|', 2);
            var url = parts[0].Trim();
            var caption = parts.Length > 1 ? parts[1].Trim() : "音频";
            return $"<audio src=\"{url}\">{caption}</audio>";
        });

        // [video]url|caption[/video]
        result = VideoBBCode.Replace(result, m =>
        {
            var inner = m.Groups[1].Value;
            var parts = inner.Split('|', 2);
            var url = parts[0].Trim();
            var caption = parts.Length > 1 ? parts[1].Trim() : "视频";
            return $"<video src=\"{url}\">{caption}</video>";
        });

        // [img]url[/img]
        result = ImgBBCode.Replace(result, m =>
        {
            var url = m.Groups[1].Value.Trim();
            // An empty or whitespace-only body, as in "[img] [/img]", trims to empty and becomes
            // placeholder text instead of a link.
            return !string.IsNullOrEmpty(url) ? $"<a href=\"{url}\">查看图片</a>" : "[图片]";
        });

        // [url=url]description[/url]
        result = UrlBBCode.Replace(result, m =>
        {
            // Unlike the img and media tags, the target is not trimmed, so any spaces inside the
            // brackets stay in the href.
            var url = m.Groups[1].Value;
            var desc = m.Groups[2].Value;
            return $"<a href=\"{url}\">{desc}</a>";
        });

        // [url]url[/url]
        result = SimpleUrlBBCode.Replace(result, m =>
        {
            var url = m.Groups[1].Value;
            return $"<a href=\"{url}\">{url}</a>";
        });

        // Bare URLs
        result = BareUrl.Replace(result, m =>
        {
            var url = m.Value;
            return $"<a href=\"{url}\">{url}</a>";
        });

        return result;
    }

    /// <summary>
    /// The list holds all audio links first, then all video links, then all anchors, so items are
    /// grouped by kind rather than kept in text order. A caption that contains '&lt;' fails the
    /// [^&lt;]* body match and is dropped.
    /// </summary>
    public static List<LinkItem> ExtractLinks(string content, string format)
    {
        var processed = ProcessContent(content, format);
        var links = new List<LinkItem>();

        // Extract from audio tags
        var audioRe = new Regex(@"<audio[^>]*src=""([^""]+)""[^>]*>([^<]*)</audio>", RegexOptions.IgnoreCase);
        foreach (Match m in audioRe.Matches(processed))
        {
            var url = m.Groups[1].Value;
            var desc = m.Groups[2].Value;
            if (string.IsNullOrEmpty(desc)) desc = "音频";
            links.Add(new LinkItem { Url = url, Description = desc, IsAudio = true });
        }

        // Extract from video tags
        var videoRe = new Regex(@"<video[^>]*src=""([^""]+)""[^>]*>([^<]*)</video>", RegexOptions.IgnoreCase);
        foreach (Match m in videoRe.Matches(processed))
        {
            var url = m.Groups[1].Value;
            var desc = m.Groups[2].Value;
            if (string.IsNullOrEmpty(desc)) desc = "视频";
            links.Add(new LinkItem { Url = url, Description = desc, IsVideo = true });
        }

        // Extract from anchor tags
        var linkRe = new Regex(@"<a[^>]*href=""([^""]+)""[^>]*>([^<]*)</a>", RegexOptions.IgnoreCase);
        foreach (Match m in linkRe.Matches(processed))
        {
            var url = m.Groups[1].Value;
            var desc = m.Groups[2].Value;
            if (string.IsNullOrEmpty(desc)) desc = url;

            var ext = Path.GetExtension(url.Split('?')[0].Split('#')[0]).TrimStart('.').ToLower();

            bool isAudio = AudioExtensions.Contains(ext) || AudioExtensions.Any(e => Regex.IsMatch(url, $@"\.{e}(?![a-z0-9])", RegexOptions.IgnoreCase));
            // "查看图片" is the link text ProcessContent writes for [img] tags, so those links always
            // count as images.
            bool isImage = ImageExtensions.Contains(ext) || ImageExtensions.Any(e => Regex.IsMatch(url, $@"\.{e}(?![a-z0-9])", RegexOptions.IgnoreCase)) ||
                           desc.Contains("查看图片");
            bool isVideo = VideoExtensions.Contains(ext) || desc.Contains("视频") || url.ToLower().Contains("/video/");

            // An image link is never marked as video, but a link can be marked as both audio and
            // image.
            links.Add(new LinkItem { Url = url, Description = desc, IsAudio = isAudio, IsImage = isImage, IsVideo = isVideo && !isImage });
        }

        return links;
    }
}
