/*
 * Compares a directory tree against a list of expected file records and formats the outcome as a
 * text report. Validate enumerates the files under Context.Root, minus the exclude patterns, into
 * a case-insensitive set. It checks each entry by existence, size, version and MSI file hash, and
 * removes each entry's path from that set. Whatever remains in the set is reported as Added.
 * FormatSummaryReport then turns the IntegrityCheckResult into counts plus a table of suspicious
 * files grouped by reason.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.FileSystemGlobbing;

namespace IntegrityCheckTool;

internal static class IntegrityCheck
{
    /// <summary>
    /// Windows Installer call that fills the array with a 128-bit file hash and returns 0 on
    /// success or an error code.
    /// </summary>
    [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint MsiGetFileHash(string szFilePath, uint dwOptions, uint[] pHash);

    public static IntegrityCheckResult Validate(Context context, IEnumerable<FileIntegrityInfo> entries)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Create a matcher object and add the pattern to it
        Matcher matcher = new(StringComparison.OrdinalIgnoreCase);

        // Everything is included and the excludes subtract from it, so a file is enumerated unless
        // a pattern matches its path relative to Root.
        matcher.AddInclude("**/*");
        matcher.AddExcludePatterns(new[] { context.ExcludePatterns });

        // HashSet для хранения путей всех файлов в каталоге
        Trace.TraceInformation("Enumerating target dir content...");
        // The case-insensitive set lets an entry's Path remove its file despite letter-case
        // differences, but paths must otherwise match the matcher's full-path form.
        var allFilesInDirectory = matcher.GetResultsInFullPath(context.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var invalidFiles = new List<(string RelativePath, string Reason, string ActualVersion)>();

        // Инициализируем счетчики на основе первоначального размера HashSet'а
        (int Total, int TotalFiles, int Valid) counters = (0, allFilesInDirectory.Count, 0);

        // Для каждого файла из JSON проверяем его наличие в каталоге и соответствие критериям
        foreach (FileIntegrityInfo expectedFile in entries)
        {
            // Duplicate entries are each counted and validated. The checks below stop at the first
            // failure, so the costly hash is only computed once existence, size and any expected
            // version match.
            counters.Total++;
            // Assumes Path is a full path starting with Root: Root "C:\app\" and Path
            // "C:\app\bin\a.dll" give the relative path "bin\a.dll", and a Path shorter than Root
            // makes Remove throw.
            FileInfo actualFile = new(expectedFile.Path);

            // Формируем относительный путь файла из JSON
            string relativePath = expectedFile.Path.Remove(0, context.Root.Length);

            // Если файл найден в каталоге, то удаляем его из HashSet'а
            _ = allFilesInDirectory.Remove(expectedFile.Path);

            // Проверяем файл на корректность по нескольким параметрам
            string? invalidReason =
                expectedFile == null
                    ? null
                    : !actualFile.Exists
                        ? "Deleted"
                        : expectedFile.Size != actualFile.Length
                            ? "Changed (size)"
                            : !string.IsNullOrEmpty(expectedFile.Version) && expectedFile.Version != GetFileVersionAsString(actualFile)
                                ? "Changed (version)"
                                : GetFileHash(actualFile) is { } filesHash && !filesHash.SequenceEqual(expectedFile.Hash)
                                    ? "Changed (hash)"
                                    : null;

            // Если файл не является корректным, то добавляем его в список некорректных файлов с информацией о причине ошибки и версии файла
            if (invalidReason != null)
            {
                // A deleted file has no version to report, so its row gets an empty string.
                var actualVersion = actualFile.Exists ? GetFileVersionAsString(actualFile) : string.Empty;
                invalidFiles.Add((relativePath, invalidReason, actualVersion));
            }
            else
            {
                // Если файл является корректным, то увеличиваем счетчик количества действительных записей
                counters.Valid++;
            }
        }

        // Если в HashSet остались файлы, то это незарегистрированные файлы
        foreach (var unregisteredFile in allFilesInDirectory)
        {
            // These files had no matching entry. They are trimmed the same way, e.g.
            // "C:\app\new.txt" gives "new.txt", and reported as Added with their current version.
            var relativePath = unregisteredFile.Remove(0, context.Root.Length);
            var unregisteredFileInfo = new FileInfo(unregisteredFile);
            invalidFiles.Add((relativePath, "Added", GetFileVersionAsString(unregisteredFileInfo)));
        }

        // Возвращаем результат
        return new IntegrityCheckResult(

            // Проверка всех файлов прошла без ошибок
            invalidFiles.Count == 0,

            // Список некорректных файлов
            invalidFiles,

            // Общее количество файлов
            counters.TotalFiles,

            // Общее количество записей
            counters.Total,

            // Количество корректных записей
            counters.Valid);
    }

    public static string FormatSummaryReport(IntegrityCheckResult result, TimeSpan elapsed)
    {
        var report = new StringBuilder();

        _ = report.AppendLine();
        _ = report.AppendLine("===============================================");
        _ = report.AppendLine("  SUMMARY");
        _ = report.AppendLine("===============================================");
        _ = report.AppendLine($"Total files in folder (minus excludes): {result.TotalFiles}");
        _ = report.AppendLine($"Total files validated: {result.TotalEntries}");
        _ = report.AppendLine($"Valid files: {result.ValidEntries}");
        _ = report.AppendLine($"Suspicious  files: {result.InvalidFiles.Count}");

        FormatInvalidFilesDetails(report, result);

        _ = report.AppendLine("-----------------------------------------------");
        // Two decimals, e.g. 1234.5 ms prints as 1234.50 in the current culture's format.
        _ = report.AppendLine($"Elapsed time: {elapsed.TotalMilliseconds:F2} ms");
        _ = report.AppendLine("===============================================");
        _ = report.AppendLine($"Check status: {(result.IsSuccess ? "SUCCESS" : "FAILED")}");
        return report.ToString();
    }

    /// <summary>
    /// Writes one count line per reason, then a fixed-width table sorted by reason and path. Writes
    /// nothing when InvalidFiles is empty.
    /// </summary>
    private static void FormatInvalidFilesDetails(StringBuilder sb, IntegrityCheckResult result)
    {
        // Групируем по причине проверки
        var headers = new[] { "  Relative Path  ", "  Reason  ", "  Version (actual) " };

        var reasonCounters = new Dictionary<string, int>();
        // Widths start at the header lengths 17, 10 and 19 and grow to each value's length plus 2,
        // leaving room for the leading space added to every cell.
        var maxLengths = headers.Select(s => s.Length).ToArray();

        foreach (var invalidFile in result.InvalidFiles)
        {
            reasonCounters[invalidFile.Reason] = (reasonCounters.TryGetValue(invalidFile.Reason, out var count) ? count : 0) + 1;
            maxLengths[0] = Math.Max(maxLengths[0], invalidFile.RelativePath.Length + 2);
            maxLengths[1] = Math.Max(maxLengths[1], invalidFile.Reason.Length + 2);
            maxLengths[2] = Math.Max(maxLengths[2], invalidFile.ActualVersion.Length + 2);
        }

        // Обработка вывода ошибок
        foreach (var group in reasonCounters)
        {
            // Each reason is right-aligned in 15 characters; lines follow dictionary order, not
            // sorted.
            _ = sb.AppendLine($"  {group.Key,15}: {group.Value}");
        }

        // Left-aligned columns, e.g. widths 17, 10, 19 give "{0,-17} {1,-10} {2,-19}" plus a
        // newline.
        var format = string.Join(" ", maxLengths.Select((w, idx) => "{" + idx + ",-" + w + "}")) + Environment.NewLine;

        var lastGroup = string.Empty;

        var firstTime = true;
        foreach (var item in result.InvalidFiles.OrderBy(tuple => tuple.Reason).ThenBy(tuple => tuple.RelativePath))
        {
            // Header and '=' underline rows are written once, just before the first row.
            if (firstTime)
            {
                _ = sb.AppendLine("===============================================");
                _ = sb.AppendFormat(format, headers);
                _ = sb.AppendFormat(format, maxLengths.Select(i => "".PadRight(i, '=')).ToArray());
                firstTime = false;
            }

            // Separates reason groups; the empty start value keeps a blank line from preceding the
            // first row.
            if (lastGroup != string.Empty && lastGroup != item.Reason)
            {
                _ = sb.AppendLine();
            }

            lastGroup = item.Reason;
            _ = sb.AppendFormat(format, " " + item.RelativePath, " " + item.Reason, " " + item.ActualVersion);
        }
    }

    /// <summary>
    /// Returns 16 hash bytes, or an empty array when the file is missing or the call fails. An
    /// empty array differs from any non-empty expected hash, so Validate then reports Changed
    /// (hash).
    /// </summary>
    private static byte[] GetFileHash(FileInfo file)
    {
        if (!file.Exists)
        {
            return Array.Empty<byte>();
        }

        uint[] data = new uint[5];
        // The first element tells the API its structure size, 5 × 4 = 20 bytes; the other four
        // receive the hash.
        data[0] = sizeof(uint) * (uint)data.Length;

        var errorCode = MsiGetFileHash(file.FullName, 0, data);
        if (errorCode == 0) // Success
        {
            // Skips the size element and copies the remaining four uints, (5 - 1) × 4 = 16 bytes.
            var hash = new byte[(data.Length - 1) * sizeof(uint)];
            Buffer.BlockCopy(data, sizeof(uint), hash, 0, hash.Length);
            return hash;
        }

        Trace.TraceWarning($"Unable to get hash for file: {file.FullName}, code: {errorCode}");
        return Array.Empty<byte>();
    }

    private static string GetFileVersionAsString(FileInfo file)
    {
        if (!file.Exists || FileVersionInfo.GetVersionInfo(file.FullName) is not { } fileVersionInfo || fileVersionInfo.FileVersion == null)
        {
            return string.Empty;
        }

        return new Version(
            fileVersionInfo.FileMajorPart,
            fileVersionInfo.FileMinorPart,
            fileVersionInfo.FileBuildPart,
            fileVersionInfo.FilePrivatePart).ToString();
    }

    // Объявление записи Контекст
    internal record Context(string Root)
    {
        /// <summary>
        /// Шаблоны исключений по умолчанию
        /// </summary>
        private static readonly string[] DefaultExcludePatterns = new[] { "plugins/**", "**/*.pdb", "**/*.sha256sum.txt", "**/*.sha256sums.txt" };

        /// <summary>
        /// Glob patterns relative to Root. When this property is not set, the four defaults apply
        /// without any extra file exclusion.
        /// </summary>
        public string[] ExcludePatterns { get; init; } = DefaultExcludePatterns;

        /// <summary>
        /// Roots the check at the directory containing path and excludes that file itself, e.g.
        /// "C:\app\list.json" gives Root "C:\app\" and adds the pattern "list.json".
        /// </summary>
        public static Context CreateFromFile(string path, params string[]? excludePatterns)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // Passed patterns replace the defaults rather than being added to them; none passed
            // (null or an empty params array) keeps the defaults.
            excludePatterns = excludePatterns is { Length: > 0 } ? excludePatterns : DefaultExcludePatterns;

            return new Context(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar)
            {
                ExcludePatterns = excludePatterns.Append(Path.GetFileName(path)).ToArray()
            };
        }
    }

    /// <summary>
    /// IsSuccess is true only when InvalidFiles, holding both failed entries and Added files, is
    /// empty.
    /// </summary>
    internal record IntegrityCheckResult(bool IsSuccess, IReadOnlyCollection<(string RelativePath, string Reason, string ActualVersion)> InvalidFiles, int TotalFiles, int TotalEntries, int ValidEntries)
    {
    }
}
