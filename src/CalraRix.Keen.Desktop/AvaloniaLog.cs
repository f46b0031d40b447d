using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia.Logging;
using Serilog;
using ILogger = Serilog.ILogger;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Avalonia writes its own diagnostics through this sink. Rather than going to
/// STDOUT, they are forwarded to the application's Serilog logger, or to the
/// logger handed in.
/// </summary>
internal sealed class AvaloniaLog(ILogger? target = null) : ILogSink
{
    // Said once per sink, then swallowed.
    private int _staleInputContextSaid;

    /// <summary>
    /// Read on each write rather than captured, so a logger assigned to Serilog.Log.Logger after
    /// this sink is built is still used.
    /// </summary>
    private ILogger Target => target ?? Serilog.Log.Logger;

    // Warning or above; anything quieter is not forwarded.
    private const LogEventLevel Least = LogEventLevel.Warning;

    /// <summary>
    /// The area is ignored; only the level decides, the same test that Write applies first.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= Least;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
        => Write(level, area, source, messageTemplate, [ ]);

    public void Log(
        LogEventLevel level,
        string area,
        object? source,
        string messageTemplate,
        params object?[] propertyValues)
        => Write(level, area, source, messageTemplate, propertyValues);

    private void Write(
        LogEventLevel level,
        string area,
        object? source,
        string messageTemplate,
        object?[] values)
    {
        if (!IsEnabled(level, area))
            return;

        // Only the first exception among the values is attached; the other values are not rendered
        // into the message.
        var exception = values.OfType<Exception>().FirstOrDefault();

        // A call about an input context IBus no longer knows. Harmless: the
        // first occurrence is noted at Information, later ones are dropped.
        var staleInputContext = StaleInputContext(area, messageTemplate);
        if (staleInputContext is not null)
        {
            // Exchange makes exactly one thread see 0, so concurrent writes still produce the note
            // only once per sink instance.
            if (Interlocked.Exchange(ref _staleInputContextSaid, 1) == 0)
            {
                Target.Information(
                    "[Avalonia {Area}] IBus did not know a call about an input context ({Detail}); "
                  + "harmless, and not logged again this session",
                    area,
                    staleInputContext);
            }

            // Later matches return here with nothing written, at any level.
            return;
        }

        // Strings from the native side can carry a trailing NUL; cut at the
        // first one so the message is clean.
        var nul = messageTemplate.IndexOf('\0');
        // The cut happens after the stale-context check, so that pattern sees the message with any
        // NUL still in it.
        if (nul >= 0)
            messageTemplate = messageTemplate[..nul];

        // The template goes in as a property value, not as the template, so braces in Avalonia's
        // text are never parsed as placeholders.
        Target.Write(Map(level), exception,
            "[Avalonia {Area}] {Message} ({Source})",
            area, messageTemplate, source?.GetType().Name ?? "none");
    }

    // The whole message as Avalonia writes it when IBus answers a call about
    // an input context it has dropped; "detail" names the failed call.
    private static readonly Regex StaleInputContextPattern = new Regex(
        @"\A(?:Error while destroying the context|Error):\r?\n"
      + @"Tmds\.DBus\.Protocol\.DBus\w*Exception: org\.freedesktop\.DBus\.Error\."
      + @"UnknownMethod: (?<detail>Method \w+ is not implemented on interface org\.freedesktop\.IBus\.[\w.]+"
      + @"|Object does not exist at path .?/org/freedesktop/IBus/InputContext_\d+.?"
      + @"|No such interface .?org\.freedesktop\.IBus\.InputContext.? on object at path \S+)\r?$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Which call the process can no longer answer for an input context it has
    /// lost — or null for any other message. Only the <c>IME</c> area carries
    /// these; the match is made on the whole message, so an ordinary message
    /// merely <i>containing</i> the words is never swallowed.
    /// </summary>
    internal static string? StaleInputContext(string area, string message)
    {
        // Ordinal comparison; any other area, whatever its text, goes through unchanged.
        if (area != "IME")
            return null;

        // Multiline lets the closing $ match before a line break, so a stack trace after the first
        // matched line still matches.
        var match = StaleInputContextPattern.Match(message);

        return match.Success ? match.Groups["detail"].Value : null;
    }

    /// <summary>
    /// Every level not named here becomes Fatal.
    /// </summary>
    private static Serilog.Events.LogEventLevel Map(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => Serilog.Events.LogEventLevel.Verbose,
        LogEventLevel.Debug => Serilog.Events.LogEventLevel.Debug,
        LogEventLevel.Information => Serilog.Events.LogEventLevel.Information,
        LogEventLevel.Warning => Serilog.Events.LogEventLevel.Warning,
        LogEventLevel.Error => Serilog.Events.LogEventLevel.Error,

        _ => Serilog.Events.LogEventLevel.Fatal
    };
}
