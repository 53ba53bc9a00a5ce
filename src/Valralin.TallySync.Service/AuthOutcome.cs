/*
 * Declares a five-value enum; Ok is first, so it is the default value zero.
 */
namespace Valralin.TallySync.Service;

public enum AuthOutcome
{
    Ok,
    Rejected,
    Locked,
    Invalid,
    Unreachable,
}
