using System.Diagnostics;
using System.IO;
using Xunit;

namespace IntegrityCheckTool.Tests;

public sealed class CustomConsoleTraceListenerTests
{
    [Fact]
    public void WritesMessageAloneUnlessFilterRejectsIt()
    {
        TextWriter original = Console.Out;
        using StringWriter output = new();
        Console.SetOut(output);
        try
        {
            using CustomConsoleTraceListener listener = new() { Filter = new EventTypeFilter(SourceLevels.Warning) };
            listener.TraceEvent(null, "source", TraceEventType.Information, 1, "filtered");
            listener.TraceEvent(null, "source", TraceEventType.Error, 2, "message");
        }
        finally
        {
            Console.SetOut(original);
        }

        Assert.Equal("message" + Environment.NewLine, output.ToString());
    }
}
