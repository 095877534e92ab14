/*
 * Meeting modes, the three AI providers and live capture readiness, as plain enums.
 */
namespace IxleLia.Domain.Meetings;

public enum MeetingMode
{
    OnlineMeeting,
    PhysicalMeeting,
}

public enum AiProviderKind
{
    OpenAI,
    Anthropic,
    Google,
}

public enum LiveCaptureReadiness
{
    Ready,
    PermissionRequired,
    PrivateBetaImplementation,
    Unsupported,
}
