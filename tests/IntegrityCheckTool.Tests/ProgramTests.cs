/*
 * Runs Program.Main end to end. Each test builds files under a fresh temp root and writes a JSON
 * list of expected path, size, version and MD5 hash into that same root. It then checks the exit
 * code and the report Main prints. Run wraps Main in Capture, which swaps the process-wide
 * Console.Out, so the assembly attribute turns off parallel test runs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrityCheckTool.Tests;

/// <summary>
/// Runs Program.Main on folders and lists made in a temp dir.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public void ReportsEachReasonAndSkipsDefaultExcludesAndTheList()
    {
        Write("bin/valid.txt", "hello");
        Write("bin/size.txt", "hello");
        Write("bin/hash.txt", "hello");
        Write("added.txt", "new");
        Write("bin/app.pdb", "symbols");
        // gone.txt is built inline because Entry reads the file from disk, and this file never
        // exists.
        string list = List(Entry("bin/valid.txt"), Entry("bin/size.txt", size: 99), Entry("bin/hash.txt", hash: "other"),
            new { Path = "bin/gone.txt", Size = 5, Version = "", Hash = Md5(Encoding.UTF8.GetBytes("hello")) });

        var (code, output) = Run(list);

        Assert.Equal(1, code);
        // Of the six files on disk, app.pdb falls to the default excludes and the list itself is
        // left out, leaving valid, size, hash and added.
        Assert.Contains("Total files in folder (minus excludes): 4", output);
        Assert.Contains("Total files validated: 4", output);
        Assert.Contains("Valid files: 1", output);
        // size, hash and gone are listed but fail, and added is only on disk, so 3 + 1 = 4.
        Assert.Contains("Suspicious  files: 4", output);
        Assert.Matches(@"bin/size\.txt +Changed \(size\)", output);
        Assert.Matches(@"bin/hash\.txt +Changed \(hash\)", output);
        Assert.Matches(@"bin/gone\.txt +Deleted", output);
        Assert.Matches(@"added\.txt +Added", output);
        Assert.DoesNotContain("valid.txt", output);
        Assert.DoesNotContain("app.pdb", output);
        Assert.DoesNotContain("list.json", output);
        Assert.EndsWith("Check status: FAILED" + Environment.NewLine, output);
    }

    [Fact]
    public void AllValidFolderSucceedsWithoutTable()
    {
        Write("bin/valid.txt", "hello");

        var (code, output) = Run(List(Entry("bin/valid.txt")));

        Assert.Equal(0, code);
        Assert.Contains("Valid files: 1", output);
        Assert.DoesNotContain("Relative Path", output);
        Assert.EndsWith("Check status: SUCCESS" + Environment.NewLine, output);
    }

    [Fact]
    public void ChecksVersionOnlyWhenGiven()
    {
        Directory.CreateDirectory(root);
        foreach (var name in new[] { "same.dll", "wrong.dll", "skip.dll" })
        {
            // Copies of a real assembly, so each file has a version to read and compare.
            File.Copy(typeof(JsonConvert).Assembly.Location, Path.Combine(root, name));
        }

        // skip.dll is listed with an empty version, and the expected two valid files show that an
        // empty version goes unchecked.
        var (code, output) = Run(List(Entry("same.dll", version: "13.0.3.27908"), Entry("wrong.dll", version: "1.2.3.4"), Entry("skip.dll")));

        Assert.Equal(1, code);
        Assert.Contains("Valid files: 2", output);
        Assert.Matches(@"wrong\.dll +Changed \(version\) +13\.0\.3\.27908", output);
        Assert.DoesNotContain("same.dll", output);
        Assert.DoesNotContain("skip.dll", output);
    }

    [Fact]
    public void GivenExcludePatternsReplaceDefaultsButNotTheList()
    {
        Write("bin/app.pdb", "symbols");
        Write("plugins/plugin.dll", "plugin");

        // The empty second argument leaves the server blank. The third argument replaces the
        // default excludes, so app.pdb now shows as Added while plugins stays hidden.
        var (code, output) = Run(List(), "", "plugins/**");

        Assert.Equal(1, code);
        Assert.Matches(@"bin/app\.pdb +Added", output);
        Assert.DoesNotContain("plugin.dll", output);
        Assert.DoesNotContain("list.json", output);
    }

    [Fact]
    public void MissingArgumentOrListReturnsTwo()
    {
        Assert.Equal(2, Run().Code);
        // A list path that doesn't exist fails inside Main's try block, which returns 2.
        Assert.Equal(2, Run(Path.Combine(root, "missing.json")).Code);
    }

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    private static byte[] Md5(byte[] content)
    {
        using var md5 = MD5.Create();
        return md5.ComputeHash(content);
    }

    private void Write(string relativePath, string content)
    {
        string path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// An entry that matches the file on disk, but for the size, version or hashed content given.
    /// </summary>
    private object Entry(string relativePath, long? size = null, string version = "", string? hash = null)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(root, relativePath));
        // Passing hash stores the MD5 of that text instead of the file bytes, so the hashes
        // differ. Size falls back to the real length.
        return new { Path = relativePath, Size = size ?? bytes.Length, Version = version, Hash = Md5(hash == null ? bytes : Encoding.UTF8.GetBytes(hash)) };
    }

    private string List(params object[] entries)
    {
        // Created here too, since a test may write no files before its list.
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, "list.json");
        // The list sits inside the checked folder, so the tests can assert that it is never
        // reported.
        File.WriteAllText(path, JsonConvert.SerializeObject(entries));
        return path;
    }

    private static (int Code, string Output) Run(params string[] args)
    {
        int code = 0;
        // The lambda sets code from inside Capture, and the 0 is overwritten when Main returns.
        string output = Capture(() => code = Program.Main(args));
        return (code, output);
    }

    /// <summary>
    /// What the action writes to the console; the tests that redirect it don't run in parallel.
    /// </summary>
    internal static string Capture(Action action)
    {
        TextWriter original = Console.Out;
        using StringWriter output = new();
        Console.SetOut(output);
        try
        {
            action();
            return output.ToString();
        }
        finally
        {
            // Restored even when the action throws, so later tests write to the real console.
            Console.SetOut(original);
        }
    }
}
