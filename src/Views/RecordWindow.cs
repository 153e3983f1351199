/*
 * Records microphone audio into a temporary WAV file and hands it to an upload window. The record
 * button toggles between starting and stopping a take, and a timer shows the elapsed seconds and
 * stops the take at 60 seconds. The capture callbacks run off the UI thread and share the writer
 * with the stop path through _writerLock. The upload button first stops any take, then opens
 * MediaUploadWindow with the file path and the insert callback. When that window closes, the file
 * is deleted and this window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using NAudio.Wave;

namespace ForumGuangChang.Views;

/// <summary>
/// 语音录音：麦克风录音为 WAV（16kHz、单声道），停止后交给 MediaUploadWindow 上传。
/// </summary>
public class RecordWindow : Window
{
    /// <summary>
    /// Passed unchanged to MediaUploadWindow; this window never calls it itself.
    /// </summary>
    private readonly Action<string> _onInsert;
    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    /// <summary>
    /// Set once in the constructor, so each new take recreates the file at the same path and
    /// replaces the previous one.
    /// </summary>
    private string _wavPath = "";
    private Stopwatch _sw = new();
    /// <summary>
    /// True between a successful StartRecording and StopRecording; the record button and the timer
    /// use it to choose between start and stop.
    /// </summary>
    private bool _recording;
    private TextBlock _status;
    private Button _btnRecord;
    private Button _btnUpload;
    private Timer? _tick;
    private readonly object _writerLock = new();

    public RecordWindow(Action<string> onInsert)
    {
        _onInsert = onInsert;
        Title = "语音录音上传";
        Width = 440;
        Height = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The GUID in the name keeps windows that are open at the same time from sharing a temp
        // file.
        _wavPath = Path.Combine(Path.GetTempPath(), "fgc_record_" + Guid.NewGuid().ToString("N") + ".wav");

        var panel = new StackPanel { Margin = new(16) };
        _status = new TextBlock
        {
            Text = "点击「开始录音」对着麦克风说话，最长60秒",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14,
            Margin = new(0, 0, 0, 12),
        };
        _btnRecord = new Button
        {
            Content = "开始录音",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 15,
            Margin = new(0, 0, 0, 8),
        };
        _btnUpload = new Button
        {
            Content = "停止并上传",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 15,
        };
        AutomationProperties.SetName(_btnRecord, "开始录音按钮");
        AutomationProperties.SetName(_btnUpload, "停止并上传按钮");
        _btnRecord.Click += OnRecordClick;
        _btnUpload.Click += OnUploadClick;
        panel.Children.Add(_status);
        panel.Children.Add(_btnRecord);
        panel.Children.Add(_btnUpload);
        Content = panel;
    }

    private void OnRecordClick(object? sender, RoutedEventArgs e)
    {
        if (_recording)
        {
            StopRecording();
            return;
        }
        try
        {
            // Releases the device left over from a previous take, because StopRecording stops it
            // but does not dispose it.
            _waveIn?.Dispose();
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 300,
            };
            _writer = new WaveFileWriter(_wavPath, _waveIn.WaveFormat);
            // DataAvailable can fire on a background thread after the writer has been disposed and
            // nulled; the lock and the null check let late buffers drop instead of writing to a
            // closed file.
            _waveIn.DataAvailable += (s, e2) =>
            {
                // BytesRecorded is used instead of Buffer.Length because the buffer can be larger
                // than the data that was filled.
                lock (_writerLock) _writer?.Write(e2.Buffer, 0, e2.BytesRecorded);
            };
            _waveIn.RecordingStopped += (s, e2) =>
            {
                lock (_writerLock) { try { _writer?.Flush(); } catch { } }
            };
            _waveIn.StartRecording();
            // Set only after StartRecording returns, so a start that throws leaves the window in
            // the not-recording state.
            _recording = true;
            _sw = Stopwatch.StartNew();
            _btnRecord.Content = "停止录音";
            _status.Text = "正在录音... 0 秒（最长60秒，说完点「停止录音」）";
            // 每500ms刷新一次时长并在60秒自动停止
            _tick = new Timer((_) =>
            {
                // The timer callback runs on a thread-pool thread, so the UI text and _recording
                // are touched only through the dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (_recording)
                    {
                        int sec = (int)_sw.Elapsed.TotalSeconds;
                        _status.Text = $"正在录音... {sec} 秒（最长60秒，说完点「停止录音」）";
                        if (sec >= 60)
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // Rechecks _recording because the user may already have stopped,
                                // and ticks after 60 seconds keep queueing this until the timer is
                                // disposed.
                                if (_recording) StopRecording();
                            });
                        }
                    }
                });
            }, null, 500, 500);
        }
        catch (Exception ex)
        {
            // A failed start releases the device, and the writer and file it created, so no
            // unfinished file can be uploaded.
            if (_writer != null)
            {
                try { _writer.Dispose(); } catch { }
                _writer = null;
                try { File.Delete(_wavPath); } catch { }
            }
            try { _waveIn?.Dispose(); } catch { }
            _waveIn = null;
            _status.Text = "无法访问麦克风：" + ex.Message + "。请检查麦克风设备或权限。";
        }
    }

    private void StopRecording()
    {
        // Cleared first so that timer posts already queued do nothing.
        _recording = false;
        _tick?.Dispose();
        try { _waveIn?.StopRecording(); } catch { }
        lock (_writerLock)
        {
            try
            {
                _writer?.Flush();
                // Disposing WaveFileWriter writes the final lengths into the WAV header.
                _writer?.Dispose();
                _writer = null;
            }
            catch { }
        }
        _btnRecord.Content = "开始录音";
        // The file exists as soon as the writer was created, even if no audio arrived.
        if (File.Exists(_wavPath))
        {
            int sec = (int)_sw.Elapsed.TotalSeconds;
            _status.Text = $"录音完成，共 {sec} 秒。点「停止并上传」生成链接";
        }
        else _status.Text = "没有录到内容，请再试一次";
    }

    private void OnUploadClick(object? sender, RoutedEventArgs e)
    {
        // Stopping first makes sure the writer is disposed and the header is written before the
        // file is handed over.
        if (_recording) StopRecording();
        if (!File.Exists(_wavPath)) return;
        var up = new MediaUploadWindow("audio", _wavPath, _onInsert);
        up.ShowDialog(this);
        // ShowDialog is not awaited, so this handler is attached right after the dialog opens and
        // runs when it closes.
        up.Closed += (s, e2) =>
        {
            try { if (File.Exists(_wavPath)) File.Delete(_wavPath); } catch { }
            Close();
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        _tick?.Dispose();
        try { _waveIn?.StopRecording(); } catch { }
        try { _waveIn?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        // Covers closing the window without uploading, so temp files do not pile up.
        if (File.Exists(_wavPath)) { try { File.Delete(_wavPath); } catch { } }
        base.OnClosed(e);
    }
}
