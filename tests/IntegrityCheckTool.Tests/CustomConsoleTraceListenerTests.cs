/*
 * Checks that CustomConsoleTraceListener prints only the message and a newline, with no source, id
 * or event type, and drops events its filter rejects.
 */
using System.Diagnostics;
using Xunit;

namespace IntegrityCheckTool.Tests;

public sealed class CustomConsoleTraceListenerTests
{
    [Fact]
    public void WritesMessageAloneUnlessFilterRejectsIt()
    {
        string output = ProgramTests.Capture(() =>
        {
            using CustomConsoleTraceListener listener = new() { Filter = new EventTypeFilter(SourceLevels.Warning) };
            // A Warning-level EventTypeFilter passes Error but not Information.
            listener.TraceEvent(null, "source", TraceEventType.Information, 1, "filtered");
            listener.TraceEvent(null, "source", TraceEventType.Error, 2, "message");
        });

        Assert.Equal("message" + Environment.NewLine, output);
    }
}
