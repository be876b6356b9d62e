/*
 * Records and plays voice clips. Releasing the record button stops the MCI recording under the
 * alias wmsrec, saves it to _voiceTempPath and sends it through SendFilesAsync. A voice bubble's
 * play button fetches the file once through EnsureFileOnDiskAsync, then toggles one MediaPlayer
 * per file id; its progress timer and its entries in _voicePlayers and _voiceProgressTimers are
 * removed when playback ends.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>松手：停录、存成 .wav，然后走发文件的同一条路发出去（不到 1 秒的算手滑，不发）。</summary>
    private async void BtnVoice_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_voiceRecording) return;
        // Cleared first, so the 60 s tick and MouseLeave cannot end the same clip twice.
        _voiceRecording = false;
        _voiceTimer?.Stop();
        _voiceTimer = null;
        BtnVoice.Content = "🎤 按住说话";
        // The duration is measured from _voiceStart but checked only after the clip is saved.
        var seconds = (DateTime.Now - _voiceStart).TotalSeconds;
        var path = _voiceTempPath;
        // The quotes keep a temp path with spaces in one piece for MCI.
        int saveErr = mciSendString("save wmsrec \"" + path + "\"", null, 0, IntPtr.Zero);
        mciSendString("close wmsrec", null, 0, IntPtr.Zero);
        // A nonzero MCI return code or a missing file both count as failure.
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
        // The temp file is deleted whether the send succeeds or throws.
        try { await SendFilesAsync(new[] { path }); }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// 语音气泡的 ▶：第一次点先下到本机缓存再播，播放中再点暂停、再点接着播；进度条跟着走，播完回到开头。
    /// 播放器和进度计时按文件 id 记在 _voicePlayers / _voiceProgressTimers。
    /// </summary>
    private async Task ToggleVoiceAsync(FileRefPayload f, Button btn, Border fill, double trackWidth)
    {
        // Both entries must exist; a running timer means the clip is playing, so the click pauses
        // it.
        if (_voicePlayers.TryGetValue(f.FileId, out var player) && _voiceProgressTimers.TryGetValue(f.FileId, out var timer))
        {
            if (timer.IsEnabled) { player.Pause(); timer.Stop(); btn.Content = "▶"; }
            else { player.Play(); timer.Start(); btn.Content = "⏸"; }
            return;
        }
        var path = await EnsureFileOnDiskAsync(f);
        if (path == null) { LblStatusBar.Text = "语音没下载下来，稍后再点一次"; return; }
        player = new MediaPlayer();
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            // The guard skips ticks before the duration is known. Example: 3 s into a 12 s clip
            // with a 120-unit track gives width 30; Min keeps it within the track.
            if (player.NaturalDuration.HasTimeSpan && player.NaturalDuration.TimeSpan.TotalMilliseconds > 0)
                fill.Width = trackWidth * Math.Min(1, player.Position.TotalMilliseconds / player.NaturalDuration.TimeSpan.TotalMilliseconds);
        };
        player.MediaEnded += (_, _) =>
        {
            timer.Stop();
            player.Close();
            // Removing the entries makes the next click load the clip again from the start.
            _voicePlayers.Remove(f.FileId);
            _voiceProgressTimers.Remove(f.FileId);
            fill.Width = 0;
            btn.Content = "▶";
        };
        // Registered before playback starts so the next click on the same file finds them and
        // toggles.
        _voicePlayers[f.FileId] = player;
        _voiceProgressTimers[f.FileId] = timer;
        player.Open(new Uri(path));
        player.Play();
        timer.Start();
        btn.Content = "⏸";
    }
}
