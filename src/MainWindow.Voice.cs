using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>松手：停录、存成 .wav，然后走发文件的同一条路发出去（不到 1 秒的算手滑，不发）。</summary>
    private async void BtnVoice_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_voiceRecording) return;
        // Cleared first, so the 60 s tick and MouseLeave cannot end the same clip twice.
        _voiceRecording = false;
        _voiceTimer?.Stop();
        _voiceTimer = null;
        BtnVoice.Content = "🎤 按住说话";
        var seconds = (DateTime.Now - _voiceStart).TotalSeconds;
        var path = _voiceTempPath;
        // The quotes keep a temp path with spaces in one piece for MCI.
        int saveErr = mciSendString("save wmsrec \"" + path + "\"", null, 0, IntPtr.Zero);
        mciSendString("close wmsrec", null, 0, IntPtr.Zero);
        if (saveErr != 0 || !File.Exists(path))
        {
            LblStatusBar.Text = "录音没存下来（错误码 " + saveErr + "）";
            return;
        }
        if (seconds < 1)
        {
            LblStatusBar.Text = "说话时间太短，没发";
            try { File.Delete(path); } catch { }
            return;
        }
        LblStatusBar.Text = $"录了 {(int)Math.Round(seconds)} 秒，正在发送…";
        try { await SendFilesAsync(new[] { path }); }
        finally { try { File.Delete(path); } catch { } }
    }
}
