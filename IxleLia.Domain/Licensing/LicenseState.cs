/*
 * The licence states, numbered from zero in the order listed.
 */
namespace IxleLia.Domain.Licensing;

public enum LicenseState
{
    Unlicensed,
    Trial,
    TrialExpired,
    Licensed,
    Inactive,
    Invalid,
    ClockRollbackDetected,
    Error,
}
