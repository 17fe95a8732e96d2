using System.Diagnostics;

namespace IntegrityCheckTool;

/// <summary>
/// Extended version of ConsoleTraceListener which allows to highlight different types of messages.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="CustomConsoleTraceListener"/> class with the option to specify whether to use the error stream instead of the standard output stream.
/// </remarks>
/// <param name="useErrorStream"><c>true</c> to use the standard error stream; <c>false</c> to use the standard output stream.</param>
internal sealed class CustomConsoleTraceListener(bool useErrorStream)
    : ConsoleTraceListener(useErrorStream)
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CustomConsoleTraceListener"/> class.
    /// </summary>
    public CustomConsoleTraceListener()
        : this(false)
    {
    }

    /// <summary>
    /// Traces an event.
    /// </summary>
    /// <param name="eventCache">The event cache.</param>
    /// <param name="source">The source.</param>
    /// <param name="eventType">The event type.</param>
    /// <param name="id">The event id.</param>
    /// <param name="message">The message.</param>
    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
    {
        // Honours an attached filter the same way the base listener does, so filtered events print
        // nothing and leave the color untouched.
        if ((Filter != null) && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
        {
            return;
        }

        // The previous color is kept so that it can be restored after the message; event types not
        // listed keep it unchanged.
        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = eventType switch
        {
            TraceEventType.Critical => ConsoleColor.Red,
            TraceEventType.Error => ConsoleColor.DarkRed,
            TraceEventType.Warning => ConsoleColor.Yellow,
            TraceEventType.Information => ConsoleColor.White,
            _ => originalColor
        };

        // Only the message is written, without source, type or id; the color is reset right after
        // so later console output is not tinted.
        WriteLine(message);
        Console.ForegroundColor = originalColor;
    }
}
