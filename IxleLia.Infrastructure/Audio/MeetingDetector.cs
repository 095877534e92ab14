using System.Diagnostics;
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Audio;

// Polls the process list for known meeting-app helper processes that are only alive
// while a call is actually in progress:
//   - Zoom's CptHost process exists solely while in a call.
//   - Cisco Webex's atmgr (AudioTransmissionManager) runs only during an active call.
// This avoids false positives from the parent apps, which stay running even while idle.
public sealed class MeetingDetector : IMeetingDetector
{
    // Process name (without extension) substring -> app name reported to callers.
    private static readonly (string ProcessName, string AppName)[] Signals =
    [
        ("CptHost", "Zoom"),
        ("atmgr", "Webex"),
    ];

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Starts armed so that a call already in progress at startup is reported once.
    /// </summary>
    private bool _armed = true;

    public event Action<string>? MeetingDetected;

    public void Start()
    {
        if (_cancellation is not null)
        {
            return;
        }

        _cancellation = new CancellationTokenSource();
        // Fire-and-forget loop. A second Start does nothing until Stop is called.
        _ = PollLoopAsync(_cancellation.Token);
    }

    public void Stop()
    {
        _cancellation?.Cancel();
        // Nulled so that Start can run again. The old token source is cancelled but not disposed.
        _cancellation = null;
    }

    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var detectedApp = DetectActiveMeetingApp();

                if (detectedApp is null)
                {
                    // Re-arms only after a poll sees no meeting, so one continuous call raises
                    // MeetingDetected just once.
                    _armed = true;
                }
                else if (_armed)
                {
                    _armed = false;
                    // Raised on the polling thread, not on a UI thread, so handlers must marshal
                    // to the UI themselves.
                    MeetingDetected?.Invoke(detectedApp);
                }
            }
            catch
            {
                // Never let a failed poll crash the host; just try again next tick.
            }

            try
            {
                await Task.Delay(PollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static string? DetectActiveMeetingApp()
    {
        var processes = Process.GetProcesses();

        try
        {
            foreach (var (processName, appName) in Signals)
            {
                // Substring match on the process name, ignoring case. Signals are checked in array
                // order, so Zoom wins when both apps are in a call.
                if (processes.Any(process => process.ProcessName.Contains(processName, StringComparison.OrdinalIgnoreCase)))
                {
                    return appName;
                }
            }

            return null;
        }
        finally
        {
            // Every Process from GetProcesses is disposed, including those not matched, to release
            // their handles on each poll.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }
}
