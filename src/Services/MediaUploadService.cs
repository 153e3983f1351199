using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ForumGuangChang.Utils;

namespace ForumGuangChang.Services;

/// <summary>
/// Uploads local media to the program's own server and reports pledge views and agreements to it.
/// </summary>
public static class MediaUploadService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// POSTs the file to &lt;AppServerUrl&gt;upload as multipart fields "kind" and "file". A 200 answer
    /// carries {"url": …}; any other answer fails with the body's "error" or the status. Progress
    /// runs 0→100 as the file's bytes go out; cancellation throws OperationCanceledException.
    /// </summary>
    public static async Task<(bool success, string resultUrl, string error)> UploadFileAsync(
        string filePath, string kind, Action<int> progress, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(filePath);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(kind), "kind" },
            { new ProgressStreamContent(file, progress), "file", Path.GetFileName(filePath) }
        };
        try
        {
            using var response = await Http.PostAsync(SettingsManager.Instance.AppServerUrl + "upload", form, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = TryParse(body);
            var root = doc?.RootElement;
            if (response.StatusCode == HttpStatusCode.OK &&
                root?.ValueKind == JsonValueKind.Object && root.Value.TryGetProperty("url", out var urlEl) &&
                !string.IsNullOrEmpty(urlEl.GetString()))
                return (true, urlEl.GetString()!, "");
            var error = root?.ValueKind == JsonValueKind.Object && root.Value.TryGetProperty("error", out var errEl)
                ? errEl.ToString()
                : $"服务器返回 {(int)response.StatusCode}";
            return (false, "", error);
        }
        catch (HttpRequestException ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Callers do not await this, so every failure is swallowed.
    /// </summary>
    public static async Task ReportPledgeAsync(string type, string action, bool agreed = false)
    {
        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["type"] = type,
                ["action"] = action,
                ["agreed"] = agreed ? "true" : "false"
            });
            using var response = await Http.PostAsync(SettingsManager.Instance.AppServerUrl + "pledge", form);
        }
        catch { }
    }

    private static JsonDocument? TryParse(string body)
    {
        try { return JsonDocument.Parse(body); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Sends the stream in chunks and reports the share sent after each one.
    /// </summary>
    private sealed class ProgressStreamContent(Stream source, Action<int> progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[64 * 1024];
            long sent = 0;
            int read;
            progress(0);
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                progress((int)(sent * 100 / source.Length));
            }
            if (source.Length == 0) progress(100);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }
    }
}
