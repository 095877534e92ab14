/*
 * Plays saved WAV recordings by launching a platform audio player as a child process (afplay on
 * macOS, PowerShell SoundPlayer on Windows, aplay elsewhere), while a dispatcher timer moves the
 * UI clock from wall time scaled by the playback rate. Pausing freezes the player with POSIX
 * signals, and seeking or changing speed kills the player and restarts it, optionally on a
 * temporary WAV sliced from the requested offset. Playback state lives in shared fields (start
 * time, paused-at moment, offset, rate, process, temp slice) that PlayAudio, TogglePausePlayback,
 * StopAudioPlayback and CurrentPlaybackPositionSec must keep consistent. The same class also
 * drives recording: StartRecording begins capture, and StopRecording copies the audio, transcribes
 * it, then runs AI analysis, mapping each failure to a banner. It also parses saved Markdown
 * reports whose section headings may be in several languages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Handles a click on a recording row: a null item is ignored, clicking the row that is already
    /// playing toggles pause, and any other row is selected and played from the start.
    /// </summary>
    [RelayCommand]
    private void PlayRecording(AudioRecordingViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The paths are compared case-insensitively, so the same file reached through differently
        // cased paths still counts as the active row.
        if (string.Equals(SelectedAudioFilePath, item.FilePath, StringComparison.OrdinalIgnoreCase) && IsPlayingAudio)
        {
            TogglePausePlayback();
            return;
        }

        SelectAudioDetail(item);
        PlayAudio();
    }

    // ── Playback speed control ────────────────────────────────────────────────

    // Cycles 1× → 1.5× → 2× → 1×
    [RelayCommand]
    private void CyclePlaybackRate()
    {
        // The pattern matches exact doubles, so only 1.0 and 1.5 advance; any other value,
        // including 2.0, wraps back to 1.0.
        PlaybackRate = PlaybackRate switch
        {
            1.0 => 1.5,
            1.5 => 2.0,
            _ => 1.0
        };

        // PlaybackRateText is computed from PlaybackRate and is not raised automatically, so
        // bindings must be told it changed.
        OnPropertyChanged(nameof(PlaybackRateText));

        // If playing, restart with the new rate at current position
        if (IsPlayingAudio)
        {
            // The position is read before the restart because PlayAudio overwrites _effectiveRate
            // and the start time. Example: started at 10 s at 1.0×, 6 s of wall time gives 16 s,
            // and playback resumes there at the new rate.
            var currentSec = CurrentPlaybackPositionSec();
            StopAudioPlayback(keepUiPosition: true);
            PlayAudio(currentSec);
        }
    }

    /// <summary>
    /// Returns the estimated playback position in seconds as the offset the player started at plus
    /// wall time since start scaled by the rate. While paused, the paused-at moment is used instead
    /// of now, so the value stays frozen. Example: offset 10 s, rate 1.5, 4 s since start gives 16
    /// s.
    /// </summary>
    private double CurrentPlaybackPositionSec()
    {
        var pausedAt = _audioPausedAt is null ? DateTime.UtcNow : _audioPausedAt.Value;
        return _audioElapsedAtStartSec + (pausedAt - _audioPlaybackStartTime).TotalSeconds * _effectiveRate;
    }

    [RelayCommand]
    private void TogglePausePlayback()
    {
        // Works on a local copy of the process field, and does nothing if no player is running or
        // it has already exited.
        var proc = _audioPlayerProcess;
        if (_audioPausedAt is null && (proc is null || proc.HasExited))
        {
            return;
        }

        // A null _audioPausedAt means the player is running, so this branch pauses it and the
        // other branch resumes it.
        if (_audioPausedAt is null)
        {
            // ── Pause ─────────────────────────────────────────────────────────
            // SIGSTOP is 19 on Linux and 17 on macOS
            if (TrySendSignal(proc.Id, OperatingSystem.IsLinux() ? 19 : 17))
            {
                // Recording the pause moment freezes CurrentPlaybackPositionSec, and stopping the
                // timer keeps the UI clock from advancing while the process is stopped.
                _audioPausedAt = DateTime.UtcNow;
                _audioPlaybackTimer?.Stop();
            }
            else
            {
                // When the signal cannot be sent (for example on Windows, where TrySendSignal
                // always returns false), the current position is stored and the player is killed,
                // keeping the UI position as it was. Playback stays paused there, so Resume starts
                // a new player at the stored position.
                _audioElapsedAtStartSec = CurrentPlaybackPositionSec();
                StopAudioPlayback(keepUiPosition: true);
                _audioPausedAt = _audioPlaybackStartTime = DateTime.UtcNow;
                IsPlayingAudio = true;
            }
        }
        else
        {
            // ── Resume ────────────────────────────────────────────────────────
            // SIGCONT is 18 on Linux and 19 on macOS
            if (proc is not null && TrySendSignal(proc.Id, OperatingSystem.IsLinux() ? 18 : 19))
            {
                // Shifting the start time forward by the pause length removes the paused span from
                // the elapsed formula. Example: started at T, paused at T+5 s, resumed at T+8 s
                // gives a new start of T+3 s, so elapsed reads 5 s right after resuming.
                var pausedDuration = DateTime.UtcNow - _audioPausedAt.Value;
                _audioPlaybackStartTime += pausedDuration;
                _audioPausedAt = null;
                _audioPlaybackTimer?.Start();
            }
            else
            {
                // The player was killed at pause (no signal support), so a new one starts at the
                // stored position.
                PlayAudio(CurrentPlaybackPositionSec());
            }
        }

        // Notifications are raised on every path, including the kill fallback, so the pause
        // button, status text and active row stay in step with the fields.
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(AudioPlayerStatusText));
        RefreshActivePlayingRow();
    }

    /// <summary>
    /// Returns false at once on anything other than macOS or Linux. Otherwise it reports success
    /// only when LibcKill returns 0, and turns any exception from the call into false.
    /// </summary>
    private static bool TrySendSignal(int pid, int signal)
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return false;
        }

        try { return LibcKill(pid, signal) == 0; }
        catch { return false; }
    }

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int LibcKill(int pid, int signal);

    /// <summary>
    /// Command entry point that always starts from the beginning of the selected file.
    /// </summary>
    [RelayCommand]
    private void PlayAudio() => PlayAudio(startAtSec: 0);

    /// <summary>
    /// Starts the selected file at startAtSec. It resets all timing fields, starts the UI timer and
    /// launches the player; a missing or blank path is a silent no-op.
    /// </summary>
    private void PlayAudio(double startAtSec)
    {
        if (string.IsNullOrWhiteSpace(SelectedAudioFilePath) || !File.Exists(SelectedAudioFilePath))
        {
            return;
        }

        // Any running player is killed and its temp slice deleted first, while keeping the UI
        // position, so only one player process exists at a time.
        StopAudioPlayback(keepUiPosition: true);

        try
        {
            var fileInfo = new FileInfo(SelectedAudioFilePath);
            // Duration comes from the header byte rate and file length, not from decoding the
            // audio; see GetWavDurationSec.
            _audioTotalDurationSec = GetWavDurationSec(SelectedAudioFilePath, fileInfo.Length);
            AudioTotalText = FormatDuration(_audioTotalDurationSec);
            // The start is clamped to the range 0 to total. Example: a seek to 130 s in a 120 s
            // file starts at 120 s, and -3 s starts at 0.
            _audioElapsedAtStartSec = Math.Max(0, Math.Min(startAtSec, _audioTotalDurationSec));
            AudioElapsedText = FormatDuration(_audioElapsedAtStartSec);
            AudioPlaybackProgress = _audioTotalDurationSec > 0 ? _audioElapsedAtStartSec / _audioTotalDurationSec : 0;
            _audioPlaybackStartTime = DateTime.UtcNow;
            _audioPausedAt = null;
            IsPlayingAudio = true;

            // Speed is only applied on macOS (afplay -r)
            _effectiveRate = IsSpeedSupported ? PlaybackRate : 1.0;

            // For WAV seeks, generate a sliced temp file starting at the right byte offset.
            var playFilePath = SelectedAudioFilePath;
            // Offsets of 50 ms or less play the original file. If slicing returns null, the whole
            // file is played from its start while the UI shows the requested offset.
            if (_audioElapsedAtStartSec > 0.05)
            {
                var sliced = TrySliceWavFromOffset(SelectedAudioFilePath, _audioElapsedAtStartSec);
                if (sliced != null)
                {
                    _audioTempSlicePath = sliced;
                    playFilePath = sliced;
                }
            }

            // A new 250 ms DispatcherTimer is created on each play, so ticks run on the UI thread;
            // StopAudioPlayback stops the previous one and drops it.
            _audioPlaybackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _audioPlaybackTimer.Tick += (_, _) =>
            {
                var now = DateTime.UtcNow;
                // Uses the same formula as CurrentPlaybackPositionSec without the pause term. This
                // is safe because the timer is stopped during a pause.
                var elapsed = _audioElapsedAtStartSec + (now - _audioPlaybackStartTime).TotalSeconds * _effectiveRate;

                // Clamp to total
                if (elapsed >= _audioTotalDurationSec)
                {
                    // The value is clamped so the clock never passes the total. The timer keeps
                    // ticking at the end until playback is stopped.
                    elapsed = _audioTotalDurationSec;
                }

                AudioElapsedText = FormatDuration(elapsed);
                AudioPlaybackProgress = _audioTotalDurationSec > 0 ? elapsed / _audioTotalDurationSec : 0;
            };
            _audioPlaybackTimer.Start();

            // The player is launched after the start time is taken, so process startup delay
            // counts as played time in the UI estimate.
            StartPlaybackProcess(playFilePath);
            OnPropertyChanged(nameof(IsPaused));
            OnPropertyChanged(nameof(AudioPlayerStatusText));
        }
        catch (Exception ex)
        {
            // Any exception from duration reading, slicing or timer setup lands here, clears the
            // playing flag and shows the message.
            StatusMessage = "Could not play audio: " + ex.Message;
            IsPlayingAudio = false;
        }
    }

    // Writes a new WAV file starting at byteOffset of source's data chunk.
    // Returns the temp path on success, or null if seeking isn't needed/possible.
    private static string? TrySliceWavFromOffset(string sourcePath, double startSec)
    {
        // Finds the fmt and data chunks in the source WAV and writes a new temp WAV. That file has
        // a plain 16-byte fmt chunk and the data from the frame-aligned offset of startSec to the
        // end. Any unsupported layout, out-of-range offset or I/O error returns null.
        try
        {
            using var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fs);

            // Verify RIFF/WAVE header
            if (new string(reader.ReadChars(4)) != "RIFF") return null;
            // Skips the RIFF size field. The walk below relies on the stream length instead.
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return null;

            // Walk chunks to find 'fmt ' and 'data'
            byte[]? fmtData = null;
            long dataStart = -1;
            long dataSize = -1;

            // Each chunk header is 8 bytes (4-byte id plus 32-bit size), so the loop stops once
            // fewer than 8 bytes remain.
            while (fs.Position + 8 <= fs.Length)
            {
                var id = new string(reader.ReadChars(4));
                var sz = reader.ReadInt32();
                // A negative size means the 32-bit length was above int.MaxValue or corrupt, and
                // seeking by it would move backwards.
                if (sz < 0) return null; // safety

                if (id == "fmt ")
                {
                    // The full fmt body is read, but only its first 16 bytes are used later, so
                    // any extension bytes are dropped from the output.
                    fmtData = reader.ReadBytes(sz);
                    // skip pad byte
                    if ((sz & 1) == 1) fs.Position++;
                }
                else if (id == "data")
                {
                    // The data chunk ends the walk, and the stream position now points at the
                    // first sample byte.
                    dataStart = fs.Position;
                    dataSize = sz;
                    break;
                }
                else
                {
                    // RIFF chunks are padded to an even length, so odd sizes skip one extra byte.
                    // Example: a 7-byte chunk advances 8.
                    fs.Position += sz + (sz & 1);
                }
            }

            // Both chunks must exist, fmt must hold at least the 16 standard PCM bytes, and data
            // must be non-empty.
            if (fmtData is null || fmtData.Length < 16 || dataStart < 0 || dataSize <= 0)
                return null;

            // These offsets follow the standard PCM fmt layout: sample rate at 4, byte rate at 8
            // and block align at 12.
            var sampleRate = BitConverter.ToInt32(fmtData, 4);
            var byteRate = BitConverter.ToInt32(fmtData, 8);
            var blockAlign = BitConverter.ToInt16(fmtData, 12);

            if (byteRate <= 0 || blockAlign <= 0 || sampleRate <= 0) return null;

            // Align byte offset to a full sample frame
            var byteOffset = (long)(startSec * byteRate);
            // Rounding down to a whole frame keeps channels and sample bytes aligned. Example:
            // byteRate 176400, blockAlign 4 and 1.00003 s give 176405, which is aligned down to
            // 176404.
            byteOffset -= byteOffset % blockAlign; // align to frame boundary
            // A seek at or past the end of the data returns null, so the caller plays the original
            // file instead.
            if (byteOffset >= dataSize) return null;

            var newDataSize = dataSize - byteOffset;
            // The RIFF size covers "WAVE" (4), the fmt chunk (8 + 16) and the data header (8), so
            // it is 36 plus the data. Example: 1,000,000 data bytes gives 1,000,036.
            var newFileSize = 28L + 8 + newDataSize; // "WAVE"(4) + fmt chunk(8+16=24) + data header(8) + data

            // A GUID name together with FileMode.CreateNew means each seek gets its own file and
            // never overwrites an existing one.
            var tempPath = Path.Combine(Path.GetTempPath(), $"sr-seek-{Guid.NewGuid():N}.wav");

            using var dst = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write);
            using var writer = new BinaryWriter(dst);

            // RIFF header
            writer.Write("RIFF".ToCharArray());
            // The 64-bit sizes are cast to int as required by the 32-bit RIFF size fields.
            writer.Write((int)(newFileSize));
            writer.Write("WAVE".ToCharArray());

            // fmt chunk
            writer.Write("fmt ".ToCharArray());
            writer.Write(16); // standard PCM fmt chunk size
            // The output always declares a 16-byte fmt chunk and copies exactly the first 16
            // source bytes to match it.
            writer.Write(fmtData, 0, 16);

            // data chunk
            writer.Write("data".ToCharArray());
            writer.Write((int)newDataSize);

            // Copy PCM data from offset
            fs.Seek(dataStart + byteOffset, SeekOrigin.Begin);
            // Copies in 64 KiB blocks and stops early if the source ends before the declared data
            // size.
            var buffer = new byte[65536];
            var remaining = newDataSize;
            while (remaining > 0)
            {
                var toRead = (int)Math.Min(buffer.Length, remaining);
                var read = fs.Read(buffer, 0, toRead);
                if (read <= 0) break;
                dst.Write(buffer, 0, read);
                remaining -= read;
            }

            // The caller stores this path in _audioTempSlicePath, and StopAudioPlayback deletes
            // it.
            return tempPath;
        }
        catch
        {
            // Any failure, including a half-written temp file, returns null, so the caller falls
            // back to the full file.
            return null;
        }
    }

    /// <summary>
    /// Stop command from the UI: ends playback and resets the clock and progress to zero.
    /// </summary>
    [RelayCommand]
    private void StopAudioPlayback() => StopAudioPlayback(keepUiPosition: false);

    /// <summary>
    /// Ends child processes when the app shuts down. Each step is wrapped separately, so one
    /// failure does not skip the other.
    /// </summary>
    public void ShutdownChildren()
    {
        // Stop audio playback first so the player child process is killed
        // even if stopping the recorder fails.
        try { StopAudioPlayback(keepUiPosition: false); } catch { }

        try
        {
            if (IsRecording)
            {
                // Stopping the recorder is called only while a recording is active and waited for
                // (off the UI thread, at most 10 s), so the helper finishes the file before the app
                // exits; any exception it throws is swallowed.
                using var stopLimit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                Task.Run(() => _audioRecordingService.StopAsync(stopLimit.Token)).GetAwaiter().GetResult();
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared teardown used by stop, play, rate change and pause fallback. keepUiPosition decides
    /// whether the elapsed text, progress and stored offset survive for a restart.
    /// </summary>
    private void StopAudioPlayback(bool keepUiPosition)
    {
        // The timer is stopped and dropped before anything else, so no tick can write stale
        // progress after the reset below.
        _audioPlaybackTimer?.Stop();
        _audioPlaybackTimer = null;
        _audioPausedAt = null;

        try
        {
            if (_audioPlayerProcess is not null)
            {
                // A running player is killed; an exited one is only disposed, so no process
                // handle is left behind.
                if (!_audioPlayerProcess.HasExited) _audioPlayerProcess.Kill();
                _audioPlayerProcess.Dispose();
            }
        }
        catch
        {
            // no-op
        }
        finally
        {
            // Runs even if Kill throws, so the field and playing flag never point at a dead
            // player.
            _audioPlayerProcess = null;
            IsPlayingAudio = false;
        }

        // The slice is deleted after the player is killed, because the player may hold the file
        // open until then. Deletion errors are ignored.
        if (_audioTempSlicePath is { } tempSlice)
        {
            try { File.Delete(tempSlice); } catch { }
            _audioTempSlicePath = null;
        }

        // A full stop returns the UI to 0:00. Callers that restart at a position pass true, so the
        // offset is kept.
        if (!keepUiPosition)
        {
            AudioPlaybackProgress = 0;
            AudioElapsedText = FormatDuration(0);
            _audioElapsedAtStartSec = 0;
        }

        // These notifications run on every stop path, because IsPaused and the status text depend
        // on the fields cleared above.
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(AudioPlayerStatusText));
        RefreshActivePlayingRow();
    }

    /// <summary>
    /// Builds a platform-specific player command for the given path, or the selected file when none
    /// is given, and starts it. ArgumentList passes each argument unquoted to the OS, so spaces in
    /// paths need no escaping.
    /// </summary>
    private void StartPlaybackProcess(string? playPath = null)
    {
        var filePath = playPath ?? SelectedAudioFilePath;
        ProcessStartInfo startInfo;

        if (OperatingSystem.IsMacOS())
        {
            startInfo = new ProcessStartInfo
            {
                FileName = "afplay",
                UseShellExecute = false
            };

            // afplay -r <rate>: 1.0 = normal, 1.5 = fast, 2.0 = double speed
            // Only add the rate arg when it differs from the default to keep the common path clean
            if (PlaybackRate != 1.0)
            {
                startInfo.ArgumentList.Add("-r");
                // The invariant culture keeps the decimal point, so 1.5 is passed as "1.5" rather
                // than "1,5" under cultures that use a comma.
                startInfo.ArgumentList.Add(PlaybackRate.ToString(CultureInfo.InvariantCulture));
            }

            startInfo.ArgumentList.Add(filePath);
        }
        else if (OperatingSystem.IsWindows())
        {
            startInfo = new ProcessStartInfo
            {
                FileName = "powershell",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-c");
            // The path reaches the script as an environment variable, never as script text, so no
            // quote in a file name can end the string. Rate is not applied on this branch.
            startInfo.Environment["IXLELIA_PLAY_PATH"] = filePath;
            startInfo.ArgumentList.Add("(New-Object Media.SoundPlayer $env:IXLELIA_PLAY_PATH).PlaySync()");
        }
        else
        {
            // Linux and other systems use aplay with the file as its only argument, so rate is not
            // applied here either.
            startInfo = new ProcessStartInfo
            {
                FileName = "aplay",
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(filePath);
        }

        try
        {
            // Process.Start can return null; the field then stays null, and pause or stop treat it
            // as no player.
            _audioPlayerProcess = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // A missing player executable ends playback and says why, so no silent clock runs on.
            StopAudioPlayback(keepUiPosition: false);
            StatusMessage = "Could not play audio: " + ex.Message;
            return;
        }

        // Watch for the player process ending on its own. A player the program ended itself (stop,
        // seek, speed change) is no longer the current one by then, so its end changes nothing.
        var thisProcess = _audioPlayerProcess;
        _ = Task.Run(async () =>
        {
            try { await thisProcess.WaitForExitAsync(); } catch { }
            Dispatcher.UIThread.Post(() => { if (thisProcess is not null && _audioPlayerProcess == thisProcess) StopAudioPlayback(); });
        });
    }

    /// <summary>
    /// Refreshes the total-duration label for the newly selected file and resets elapsed and
    /// progress to zero. A missing or blank path shows a total of 0:00.
    /// </summary>
    private void UpdateSelectedAudioDuration()
    {
        if (!string.IsNullOrEmpty(SelectedAudioFilePath) && File.Exists(SelectedAudioFilePath))
        {
            var fileInfo = new FileInfo(SelectedAudioFilePath);
            _audioTotalDurationSec = GetWavDurationSec(SelectedAudioFilePath, fileInfo.Length);
            AudioTotalText = FormatDuration(_audioTotalDurationSec);
        }
        else
        {
            _audioTotalDurationSec = 0;
            AudioTotalText = FormatDuration(0);
        }

        AudioElapsedText = FormatDuration(0);
        AudioPlaybackProgress = 0;
    }

    // Estimates the duration from the byte rate in the 44-byte WAV header.
    private static double GetWavDurationSec(string filePath, long fileLength)
    {
        // Assumes a canonical 44-byte header, with the byte rate at offset 28 and data right
        // after. Example: a 320,044-byte file at 32,000 bytes/s is 10 s. Files of 44 bytes or
        // fewer report 0.
        if (fileLength <= 44) return 0;

        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var headerBuf = new byte[44];
            fs.Read(headerBuf, 0, 44);

            // A zero or negative byte rate (or a short read leaving zeros) falls back to 32,000
            // bytes/s, the same value the catch uses.
            var byteRate = BitConverter.ToInt32(headerBuf, 28);
            if (byteRate <= 0) byteRate = 32000;

            return (double)(fileLength - 44) / byteRate;
        }
        catch
        {
            // Fall back to 32000 bytes/sec
            return (fileLength - 44d) / 32000d;
        }
    }

    /// <summary>
    /// Negative input is clamped to zero. Durations under an hour show as m:ss and longer ones as
    /// h:mm:ss. Example: 65 s is "1:05" and 3725 s is "1:02:05". Fractions are truncated, not
    /// rounded.
    /// </summary>
    private static string FormatDuration(double totalSeconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return ts.TotalHours >= 1
            ? ts.ToString(@"h\:mm\:ss")
            : ts.ToString(@"m\:ss");
    }

    /// <summary>
    /// On macOS it first asks the capture service for permission and re-reads the capture state,
    /// returning if capture is now ready. Otherwise it opens the Screen Recording privacy pane. On
    /// Windows it opens the microphone privacy page, and other systems do nothing. All errors are
    /// swallowed.
    /// </summary>
    [RelayCommand]
    private void OpenPermissionSettings()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // ApplyCaptureSnapshot re-reads the capture state, so CaptureIsReady reflects the
                // permission that was just granted before deciding whether to open settings.
                if (_liveCaptureCapabilityService.RequestPermission())
                {
                    ApplyCaptureSnapshot();
                    if (CaptureIsReady)
                    {
                        return;
                    }
                }

                // Fallback: open Screen Recording settings directly
                var psi = new ProcessStartInfo("open");
                psi.UseShellExecute = false;
                // The open command hands this System Settings URL to macOS, which shows the
                // Privacy > Screen Capture pane.
                psi.ArgumentList.Add("x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenCapture");
                Process.Start(psi)?.Dispose();
            }
            else if (OperatingSystem.IsWindows())
            {
                // Microphone permission: opens the Windows privacy settings page directly
                var psi = new ProcessStartInfo("ms-settings:privacy-microphone");
                // ms-settings: is a URI, not an executable, so it only opens through the shell.
                psi.UseShellExecute = true;
                Process.Start(psi)?.Dispose();
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads a saved Markdown report and fills the selected-report properties. "## " headings set
    /// the current section, "- Provider:" lines set the provider, summary text collects every
    /// non-blank line, and other known sections collect "- " bullets. Bullets under unknown
    /// sections are dropped.
    /// </summary>
    private void LoadReportDetail(string reportPath, string title, string date)
    {
        try
        {
            // The file is read before anything is cleared, so a read failure leaves the previous
            // report's lists intact and only hides them by clearing HasSelectedReport.
            var lines = File.ReadAllLines(reportPath);
            SelectedReportTitle = title;
            SelectedReportDate = date;
            SelectedReportFileName = Path.GetFileName(reportPath);
            SelectedReportFilePath = reportPath;
            // The lists are cleared rather than replaced, so bound collections keep their identity
            // and the view updates in place.
            SelectedReportTopics.Clear();
            SelectedReportDecisions.Clear();
            SelectedReportActions.Clear();
            SelectedReportRisks.Clear();
            SelectedReportFollowUps.Clear();
            SelectedReportConfidence.Clear();

            var currentSection = "";
            var summaryLines = new List<string>();
            var provider = "";

            foreach (var line in lines)
            {
                // Headings are lowercased with invariant rules before mapping. Example: "##
                // Riskler / Açık Sorular" becomes "riskler / açık sorular", which NormalizeSection
                // maps to "risks".
                if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    var rawSection = line[3..].Trim();
                    currentSection = rawSection.ToLowerInvariant();
                    continue;
                }

                // Checked before the section logic, so a provider line is never added as a bullet
                // or summary text, whichever section it appears in.
                if (line.StartsWith("- Provider:", StringComparison.Ordinal))
                {
                    provider = line["- Provider:".Length..].Trim();
                    continue;
                }

                // The heading is normalized per line rather than once per heading, with the same
                // result for each line.
                var section = NormalizeSection(currentSection);
                if (section == "summary")
                {
                    var trimmed = line.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        summaryLines.Add(trimmed);
                    }
                    continue;
                }

                // Outside the summary, only lines starting with "- " count. Indented bullets,
                // numbered lists and plain text are ignored.
                if (!line.StartsWith("- ", StringComparison.Ordinal))
                {
                    continue;
                }

                var bulletText = line[2..].Trim();
                if (string.IsNullOrWhiteSpace(bulletText))
                {
                    continue;
                }

                // Section keys with no case here, such as unrecognised headings, fall through and
                // their bullets are discarded.
                switch (section)
                {
                    case "key topics":
                        SelectedReportTopics.Add(bulletText);
                        break;
                    case "decisions":
                        SelectedReportDecisions.Add(bulletText);
                        break;
                    case "action items":
                        SelectedReportActions.Add(bulletText);
                        break;
                    case "risks":
                        SelectedReportRisks.Add(bulletText);
                        break;
                    case "follow-up":
                        SelectedReportFollowUps.Add(bulletText);
                        break;
                    case "confidence notes":
                        SelectedReportConfidence.Add(bulletText);
                        break;
                }
            }

            // Summary lines are joined with blank lines, so each source line shows as its own
            // paragraph.
            SelectedReportSummary = string.Join("\n\n", summaryLines);
            SelectedReportProvider = provider;
            HasSelectedReport = true;
            OnPropertyChanged(nameof(HasSelectedTopics));
            OnPropertyChanged(nameof(HasSelectedDecisions));
            OnPropertyChanged(nameof(HasSelectedActions));
            OnPropertyChanged(nameof(HasSelectedRisks));
            OnPropertyChanged(nameof(HasSelectedFollowUps));
        }
        catch
        {
            // Any I/O or parse exception hides the detail panel instead of showing a partial
            // report.
            HasSelectedReport = false;
        }
    }

    // Maps all UI-language section headings to a canonical English key.
    // Key = canonical English name used internally.
    private static string NormalizeSection(string section)
    {
        // Canonical English names (used directly)
        switch (section)
        {
            // "main topics" is folded into "key topics"; "summary" passes through as is.
            case "summary": case "key topics": case "main topics":
                return section == "key topics" || section == "main topics" ? "key topics" : section;
            case "decisions": case "action items": case "confidence notes":
                return section;
            case "risks / open questions": case "risks":
                return "risks";
            case "follow-up": case "follow-up topics":
                return "follow-up";
        }

        // Turkish
        switch (section)
        {
            case "özet":
                return "summary";
            case "ana konular": case "temel konular": case "anahtar konular":
                return "key topics";
            case "kararlar":
                return "decisions";
            case "eylem maddeleri": case "aksiyon maddeleri": case "aksiyon kalemleri":
                return "action items";
            case "riskler": case "açık sorular": case "riskler / açık sorular":
                return "risks";
            case "takip": case "takip konuları":
                return "follow-up";
            case "güven notları":
                return "confidence notes";
        }

        // German
        switch (section)
        {
            case "zusammenfassung":
                return "summary";
            case "hauptthemen": case "schlüsselthemen":
                return "key topics";
            case "beschlüsse": case "entscheidungen":
                return "decisions";
            case "maßnahmen": case "aktionspunkte": case "handlungspunkte":
                return "action items";
            case "risiken": case "offene fragen": case "risiken / offene fragen":
                return "risks";
            case "folgethemen": case "follow-up-themen": case "nachverfolgung":
                return "follow-up";
            case "konfidenznotizen": case "vertrauenshinweise":
                return "confidence notes";
        }

        // French
        switch (section)
        {
            case "résumé":
                return "summary";
            case "sujets clés": case "thèmes principaux": case "sujets principaux":
                return "key topics";
            case "décisions":
                return "decisions";
            case "actions à mener": case "points d'action": case "éléments d'action":
                return "action items";
            case "risques": case "questions ouvertes": case "risques / questions ouvertes":
                return "risks";
            case "suivi": case "sujets de suivi":
                return "follow-up";
            case "notes de confiance":
                return "confidence notes";
        }

        // Spanish
        switch (section)
        {
            case "resumen":
                return "summary";
            case "temas clave": case "temas principales":
                return "key topics";
            case "decisiones":
                return "decisions";
            case "puntos de acción": case "acciones": case "elementos de acción":
                return "action items";
            case "riesgos": case "preguntas abiertas": case "riesgos / preguntas abiertas":
                return "risks";
            case "seguimiento": case "temas de seguimiento":
                return "follow-up";
            case "notas de confianza":
                return "confidence notes";
        }

        // Unknown headings come back unchanged, so they match no case in the loader's switch and
        // their content is skipped.
        return section;
    }

    /// <summary>
    /// A meeting title is required. On failure it stores the localized message and returns false;
    /// on success it clears any previous message.
    /// </summary>
    private bool ValidateBeforeRecording()
    {
        if (string.IsNullOrWhiteSpace(Topic))
        {
            ValidationMessage = L("ValMeetingTitle");
            return false;
        }

        ValidationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Validates the title, saves settings, clears the previous run's outputs, sets the recording
    /// UI, then awaits the recording service start with a progress callback. If start fails, the UI
    /// is rolled back and the error is classified into a permission or generic banner.
    /// </summary>
    [RelayCommand]
    private async Task StartRecording()
    {
        if (!ValidateBeforeRecording())
        {
            return;
        }

        try
        {
            DismissErrorBanner();
            if (HasApiError) DismissApiError();
            // Settings are saved before capture, so the mode and provider chosen for this
            // recording are on disk even if the app later exits mid-recording.
            await PersistSettingsAsync();

            TranscriptText = string.Empty;
            TranscriptFilePath = string.Empty;
            GeneratedReportPath = string.Empty;
            LastAudioFilePath = string.Empty;
            MeetingNotes = string.Empty;
            IsRecording = true;
            RecordingStatusText = L("StatusStarting");
            ElapsedText = "00:00:00";
            StatusMessage = $"Recording - {CaptureSourceLabel}";
            ApplyWaveform(0);
            StartWaveformTimer();

            // Progress reports may arrive on a non-UI thread, so each update is posted to the UI
            // thread before it touches bound properties, the elapsed clock and the waveform level.
            var progress = new Progress<AudioCaptureProgress>(update =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ElapsedText = update.Elapsed.ToString(@"hh\:mm\:ss");
                    RecordingStatusText = $"Recording - {update.Elapsed:hh\\:mm\\:ss}";
                    OnAudioLevelReceived(update.Level);
                });
            });

            // The mode and trimmed title go to the recording service. The status switches to
            // Recording only after this await succeeds, so a failed start never shows it.
            await _audioRecordingService.StartAsync((MeetingMode)SelectedMeetingMode.Value, Topic.Trim(), progress);
            RecordingStatusText = L("StatusRecording");
        }
        catch (Exception ex)
        {
            StopWaveformTimer();
            IsRecording = false;
            RecordingStatusText = L("StatusReady");
            ApplyWaveform(0);

            // The error kind is inferred from the exception message text: screen capture wording
            // takes priority, then microphone or input device, and anything else shows the raw
            // message.
            if (ex.Message.Contains("Screen Recording", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("screen capture", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = L("StatusScreenPermission");
                ShowErrorBanner(L("BannerScreenPermissionHelp"));
            }
            else if (ex.Message.Contains("Microphone", StringComparison.OrdinalIgnoreCase) ||
                     ex.Message.Contains("input device", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = L("StatusMicPermission");
                ShowErrorBanner(L("BannerMicPermissionHelp"));
            }
            else
            {
                StatusMessage = L("StatusRecordStartFailed");
                ShowErrorBanner("Failed to start: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Runs the post-recording pipeline in four steps: stop capture, save audio (plus any
    /// microphone track and notes) to the output folder, transcribe, and analyse. Each step that
    /// fails reports its own error and returns early, and the finally block always restores the
    /// idle UI and refreshes the report list.
    /// </summary>
    [RelayCommand]
    private async Task StopRecording()
    {
        if (!IsRecording)
        {
            return;
        }

        // These paths track how far the pipeline got, so the outer catch can still save captured
        // audio that was never copied.
        string? tempAudioPath = null;
        string? savedAudioPath = null;
        string? savedTranscriptPath = null;

        // The overlay is shown before the try, so even a failure while stopping capture runs
        // through the finally block, which hides it.
        InitializeGenerationOverlay(forAutoPipeline: true);
        IsGeneratingReport = true;
        UpdateGenerationStage("capture", false);

        try
        {
            StopWaveformTimer();
            IsRecording = false;
            IsBusy = true;
            SetProcessingStep(1, 4, "Stopping capture...");
            ApplyWaveform(0.15);
            StartWaveformTimer();

            string? tempMicPath;
            try
            {
                // Stop failures are reported and end the method here. The finally block still
                // resets the recording and busy state.
                var recordingOutput = await _audioRecordingService.StopAsync();
                tempAudioPath = recordingOutput.PrimaryFilePath;
                tempMicPath = recordingOutput.MicrophoneFilePath;
                LastAudioFilePath = tempAudioPath;
            }
            catch (Exception ex)
            {
                IsGeneratingReport = false;
                StatusMessage = L("StatusRecordStopFailed");
                ShowApiError(L("ErrRecordStopTitle"), string.Format(L("ErrRecordStopMsg"), ex.Message));
                return;
            }

            SetProcessingStep(2, 4, "Saving audio file...");
            // From here on, the copy in the output folder is the lasting audio. A separate
            // microphone track, if produced, is copied alongside without being tracked.
            savedAudioPath = await CopyFileToOutputAsync(tempAudioPath, overwrite: true);
            if (tempMicPath is not null && File.Exists(tempMicPath))
                await CopyFileToOutputAsync(tempMicPath, overwrite: true);

            if (!string.IsNullOrWhiteSpace(MeetingNotes))
            {
                // Notes go next to the saved audio with a new extension. Example: meeting.wav
                // becomes meeting.notes.txt.
                var notesPath = Path.ChangeExtension(savedAudioPath, ".notes.txt");
                await File.WriteAllTextAsync(notesPath, MeetingNotes.Trim());
            }

            GeneratedReportPath = savedAudioPath;
            UpdateGenerationStage("capture", true);
            UpdateGenerationStage("transcribe", false);
            GenerationStageText = L("GenStageTranscribe");

            // Choose transcription method based on selected provider
            var selectedProvider = (AiProviderKind)SelectedProvider.Value;
            // The transcription service is set up with the current provider and key before its
            // method label is read, so the label matches the backend that will run.
            _transcriptionService.Configure(selectedProvider, ApiKey);

            // Show transcription method in the banner from the start
            var methodLabel = _transcriptionService.GetTranscriptionMethodLabel();
            SetProcessingStep(3, 4, methodLabel);

            TranscriptionResult transcript;
            try
            {
                var capturedAudioPath = tempAudioPath;
                // Transcription runs on the thread pool to keep the UI responsive. The temp audio
                // path is copied to a local for the closure.
                transcript = await Task.Run(() => TranscribeSmartAsync(capturedAudioPath, CancellationToken.None));
            }
            catch (Exception transcriptEx)
            {
                IsGeneratingReport = false;
                StatusMessage = L("StatusTranscribeFailedSaved");
                ShowApiError(L("ErrTranscribeTitle"), string.Format(L("ErrTranscribeMsg"), transcriptEx.Message));
                return;
            }

            TranscriptText = transcript.TranscriptText;
            TranscriptFilePath = transcript.TranscriptFilePath;

            // The transcript file is copied only if it exists. Otherwise GeneratedReportPath keeps
            // pointing at the saved audio.
            if (File.Exists(transcript.TranscriptFilePath))
            {
                savedTranscriptPath = await CopyFileToOutputAsync(transcript.TranscriptFilePath, overwrite: true);
                GeneratedReportPath = savedTranscriptPath;
            }

            await PersistSettingsAsync();

            // An empty transcript stops the pipeline before analysis. Audio and any transcript
            // file are already saved.
            if (string.IsNullOrWhiteSpace(TranscriptText))
            {
                IsGeneratingReport = false;
                StatusMessage = L("StatusTranscribeEmptySaved");
                ShowApiError(L("ErrTranscribeEmptyTitle"), L("ErrTranscribeEmptyMsg"));
                return;
            }

            UpdateGenerationStage("transcribe", true);

            // Without an API key the run ends successfully after transcription, and only the
            // analysis step is skipped.
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                IsGeneratingReport = false;
                StatusMessage = L("StatusSavedNoKey");
                RefreshReports();
                return;
            }

            SetProcessingStep(4, 4, L("StatusGeneratingReport"));

            try
            {
                await RunAnalysisAsync();
            }
            catch (Exception analysisEx)
            {
                var providerLabel = SelectedProvider.Label;
                var errMsg = analysisEx.Message;

                string title, body;

                // Analysis errors are classified by substrings of the message, in order:
                // authorization, then rate or quota, then forbidden, then network. The first match
                // wins, so a message containing both "401" and "timeout" is shown as an invalid
                // key.
                if (errMsg.Contains("401", StringComparison.Ordinal) || errMsg.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) || errMsg.Contains("invalid_api_key", StringComparison.OrdinalIgnoreCase) || errMsg.Contains("invalid or unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    title = string.Format(L("ErrApiKeyInvalidTitle"), providerLabel);
                    body = L("ErrApiKeyInvalid");
                    StatusMessage = string.Format(L("ErrApiKeyInvalidStatus"), providerLabel);
                }
                else if (errMsg.Contains("429", StringComparison.Ordinal) || Regex.IsMatch(errMsg, @"\brate", RegexOptions.IgnoreCase) || errMsg.Contains("quota", StringComparison.OrdinalIgnoreCase))
                {
                    title = string.Format(L("ErrRateLimitTitle"), providerLabel);
                    body = L("ErrRateLimit");
                    StatusMessage = string.Format(L("ErrRateLimitStatus"), providerLabel);
                }
                else if (errMsg.Contains("403", StringComparison.Ordinal) || errMsg.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
                {
                    title = string.Format(L("ErrAccessDeniedTitle"), providerLabel);
                    body = L("ErrModelAccess");
                    StatusMessage = string.Format(L("ErrAccessDeniedStatus"), providerLabel);
                }
                else if (errMsg.Contains("network", StringComparison.OrdinalIgnoreCase) || errMsg.Contains("connect", StringComparison.OrdinalIgnoreCase) || errMsg.Contains("timeout", StringComparison.OrdinalIgnoreCase) || errMsg.Contains("SocketException", StringComparison.OrdinalIgnoreCase))
                {
                    title = string.Format(L("ErrConnectionTitle"), providerLabel);
                    body = string.Format(L("ErrConnectionMsg"), providerLabel);
                    StatusMessage = string.Format(L("ErrConnectionStatus"), providerLabel);
                }
                else
                {
                    title = string.Format(L("ErrAnalysisTitle"), providerLabel);
                    // Unclassified messages are cut to 200 characters plus an ellipsis to keep the
                    // banner short. Example: a 350-character message shows its first 200.
                    body = errMsg.Length > 200 ? errMsg[..200] + "..." : errMsg;
                    StatusMessage = string.Format(L("ErrAnalysisStatus"), providerLabel);
                }

                ShowApiError(title, body);
            }
        }
        catch (Exception ex)
        {
            // If capture produced audio but the save step never finished, one more copy is
            // attempted so the recording is not lost.
            if (tempAudioPath is not null && savedAudioPath is null)
            {
                var fallbackPath = await CopyFileToOutputAsync(tempAudioPath, overwrite: true);
                StatusMessage = $"Audio saved: {Path.GetFileName(fallbackPath)}";
                ShowErrorBanner(ex.Message);
                return;
            }

            StatusMessage = L("StatusError");
            ShowErrorBanner(ex.Message);
        }
        finally
        {
            // Runs after every early return as well, so all paths end with the idle UI, no overlay
            // and a refreshed report list.
            IsGeneratingReport = false;
            StopWaveformTimer();
            IsRecording = false;
            IsBusy = false;
            ResetProcessingSteps();
            RecordingStatusText = L("StatusReady");
            ApplyWaveform(0);
            RefreshReports();
        }
    }

    /// <summary>
    /// Copies a file into the output directory under the same file name and returns the new path.
    /// If the source is missing, or any step throws, the original source path is returned instead,
    /// so callers always get a path to use.
    /// </summary>
    private async Task<string> CopyFileToOutputAsync(string sourceFilePath, bool overwrite = false)
    {
        try
        {
            if (!File.Exists(sourceFilePath))
            {
                // A missing source is not an error here; callers get the path back unchanged.
                return sourceFilePath;
            }

            EnsureOutputDirectory();
            var destPath = Path.Combine(OutputDirectory, Path.GetFileName(sourceFilePath));
            if (Path.GetFullPath(sourceFilePath) == Path.GetFullPath(destPath))
            {
                // The file already is in the output directory; copying it onto itself would delete it.
                return destPath;
            }

            // With overwrite set, an existing destination is deleted first. Without it,
            // File.Create truncates the existing file anyway.
            if (overwrite && File.Exists(destPath))
            {
                File.Delete(destPath);
            }

            await using var src = File.OpenRead(sourceFilePath);
            await using var dst = File.Create(destPath);
            await src.CopyToAsync(dst);
            return destPath;
        }
        catch
        {
            // Failures such as a locked destination or a full disk are swallowed, and the caller
            // keeps using the source path.
            return sourceFilePath;
        }
    }
}
