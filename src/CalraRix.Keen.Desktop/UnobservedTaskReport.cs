using System.Linq;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Reports unobserved task faults. One known shape - a D-Bus ServiceUnknown or NameHasNoOwner
/// reply naming com.canonical.AppMenu.Registrar, which a desktop without a global menu service
/// answers with - is harmless and is noted once as Information; anything else is reported as an
/// error with the full exception.
/// </summary>
internal sealed class UnobservedTaskReport
{
    private const string GlobalMenuService = "com.canonical.AppMenu.Registrar";

    /// <summary>
    /// 0 until the global-menu note has been logged, then 1 for the rest of the process.
    /// </summary>
    private int _noGlobalMenuSaid;

    /// <summary>
    /// Reports an unobserved task fault: the missing global menu service says one line of
    /// Information, once per launch; anything else is logged at Error level with the exception.
    /// </summary>
    public void Report(AggregateException failure, ILogger log)
    {
        // Only faults made up entirely of the global-menu reply are quieted; a mixed fault falls
        // through to the Error log.
        if (IsNoGlobalMenuService(failure))
        {
            // Atomic exchange, not plain flag writes: reports may arrive on
            // more than one thread, and the note is said only once.
            if (Interlocked.Exchange(ref _noGlobalMenuSaid, 1) == 0)
            {
                log.Information(
                    "This desktop has no global menu service ({Service}); nothing is affected",
                    GlobalMenuService);
            }

            return;
        }

        // The whole AggregateException is logged, so every inner fault and its stack is kept.
        log.Error(failure, "Unobserved task exception");
    }

    /// <summary>
    /// True when <paramref name="failure"/> is, in every inner exception, the bus error reply
    /// a desktop without a global-menu service answers with. The reply shape alone is not enough
    /// (any call can fail with ServiceUnknown): the service's well-known name in the message
    /// identifies this registration.
    /// </summary>
    internal static bool IsNoGlobalMenuService(AggregateException failure) =>
        failure.InnerExceptions.Count > 0 && failure.InnerExceptions.All(inner =>
            inner is Tmds.DBus.Protocol.DBusErrorReplyException reply &&
            (reply.ErrorName is "org.freedesktop.DBus.Error.ServiceUnknown"
                or "org.freedesktop.DBus.Error.NameHasNoOwner") &&
            reply.ErrorMessage.Contains(GlobalMenuService, StringComparison.Ordinal));
}
