using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace IntegrityCheckTool;

/// <summary>
/// Entry point: checks the folder of a JSON file list against it and prints the hardware report.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returns 0 when every file is valid, 1 when the check finds suspicious files, 2 on a usage or
    /// input error.
    /// </summary>
    /// <param name="args">The file list, then the server for the MTU test, then exclude patterns.</param>
    internal static int Main(string[] args)
    {
        _ = Trace.Listeners.Add(new CustomConsoleTraceListener());
        Trace.TraceInformation($"{ThisAssembly.AssemblyTitle} {ThisAssembly.AssemblyInformationalVersion}");

        if (args.Length == 0)
        {
            Trace.TraceError("Usage: IntegrityCheckTool <file-list.json> [server] [exclude-pattern ...]");
            return 2;
        }

        try
        {
            string listPath = Path.GetFullPath(args[0]);

            // No patterns keeps the default exclude patterns; given patterns replace them.
            IntegrityCheck.Context context = IntegrityCheck.Context.CreateFromFile(listPath, args.Skip(2).ToArray());

            // Paths in the list are relative to its folder; Validate wants full paths under Root.
            var entries = JsonConvert.DeserializeObject<FileIntegrityInfo[]>(File.ReadAllText(listPath))
                ?? throw new InvalidDataException("The file list is empty: " + listPath);
            entries = entries.Select(entry => entry with { Path = Path.GetFullPath(Path.Combine(context.Root, entry.Path)) }).ToArray();

            Trace.TraceInformation(HardwareInfo.Get(args.Length > 1 ? args[1] : string.Empty));

            var stopwatch = Stopwatch.StartNew();
            IntegrityCheck.IntegrityCheckResult result = IntegrityCheck.Validate(context, entries);
            stopwatch.Stop();

            Console.Write(IntegrityCheck.FormatSummaryReport(result, stopwatch.Elapsed));
            return result.IsSuccess ? 0 : 1;
        }
        catch (Exception ex)
        {
            Trace.TraceError(ex.Message);
            return 2;
        }
    }
}
