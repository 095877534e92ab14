using System.Runtime.InteropServices;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Audio;

public sealed class LiveCaptureCapabilityService : ILiveCaptureCapabilityService
{
    /// <summary>
    /// These calls are made only after an OperatingSystem.IsMacOS check. The load would fail on
    /// Windows, and callers catch that failure as no permission.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPreflightScreenCaptureAccess")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGRequestScreenCaptureAccess")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRequestScreenCaptureAccess();

    /// <summary>
    /// Returns true on non-macOS platforms. On macOS it prompts only when the preflight check shows
    /// access has not yet been granted.
    /// </summary>
    public bool RequestPermission()
    {
        if (!OperatingSystem.IsMacOS())
        {
            // Windows WASAPI loopback / AVAudioEngine (on mac, handled separately) don't need an explicit prompt here.
            return true;
        }

        try
        {
            // Screen Recording access is what the system-audio (Virtual Call) path needs. This triggers the
            // macOS permission dialog when not already granted; microphone access for the single-stream
            // in-room recorder is prompted by AVAudioEngine itself when recording starts.
            if (CGPreflightScreenCaptureAccess())
            {
                return true;
            }

            // The request result can still be false right after the user grants access, because
            // macOS may only apply it after the app restarts.
            return CGRequestScreenCaptureAccess();
        }
        catch
        {
            return false;
        }
    }

    private static bool HasScreenRecordingPermission()
    {
        try
        {
            return CGPreflightScreenCaptureAccess();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only macOS virtual calls can report PermissionRequired. Every other Windows or macOS mode
    /// reports Ready, and other platforms report Unsupported.
    /// </summary>
    public CaptureReadinessSnapshot GetSnapshot(MeetingMode meetingMode)
    {
        if (OperatingSystem.IsWindows())
        {
            if (meetingMode == MeetingMode.OnlineMeeting)
            {
                return new CaptureReadinessSnapshot(
                    LiveCaptureReadiness.Ready,
                    "Windows system audio capture",
                    "WASAPI loopback is used to record platform-agnostic meeting audio from Zoom, Meet, Teams, and similar apps.",
                    "Start recording, then stop when the meeting ends. The app will transcribe the captured WAV locally.",
                    true,
                    true);
            }

            return new CaptureReadinessSnapshot(
                LiveCaptureReadiness.Ready,
                "Windows microphone capture",
                "The default capture endpoint is used for physical-room meetings.",
                "Start recording to capture the room audio from the selected microphone.",
                true,
                true);
        }

        if (OperatingSystem.IsMacOS())
        {
            // Virtual Call (the captured-remote-audio label mode) records remote audio via ScreenCaptureKit
            // and blocks until Screen Recording permission is granted; In Person records the mic via
            // AVAudioEngine and self-prompts for microphone access on first use.
            if (meetingMode == MeetingMode.OnlineMeeting)
            {
                // Only Screen Recording is checked here. Microphone access is not checked, because
                // that prompt appears when recording starts.
                var hasScreenRecording = HasScreenRecordingPermission();

                return new CaptureReadinessSnapshot(
                    hasScreenRecording ? LiveCaptureReadiness.Ready : LiveCaptureReadiness.PermissionRequired,
                    "macOS system audio capture",
                    "ScreenCaptureKit records the meeting audio (requires Screen Recording permission); the microphone records your own voice alongside it so the transcript can label who said what.",
                    "Grant Screen Recording and Microphone permission on first use, then start recording.",
                    true,
                    true);
            }

            return new CaptureReadinessSnapshot(
                LiveCaptureReadiness.Ready,
                "macOS microphone capture",
                "AVAudioEngine records the room through your microphone. macOS asks for microphone access the first time you record.",
                "Start recording; approve the microphone prompt if macOS shows one.",
                true,
                true);
        }

        return new CaptureReadinessSnapshot(
            LiveCaptureReadiness.Unsupported,
            "Platform not targeted",
            $"Current runtime platform {RuntimeInformation.OSDescription} is outside the Windows/macOS target scope.",
            "Use transcript import.",
            false,
            false);
    }
}
