/*
 * Exercises the CustomTitle part's rules file, its per-window recent-file cache, its folder-child
 * path check and its jump-list lookup, both through a running host and by calling the part's
 * classes directly. Most tests work in a fresh folder from HostFixture.NewFolder. StartPart runs
 * the part against that folder and leaves the local rules file there, which the tests then edit.
 * Example.Run sends the host a text command and returns the answer as text, such as "document:
 * group | name | type". The jump-list tests point XDG_CONFIG_HOME at a temporary folder and build
 * there an automatic jump-list file with WriteJumpList, so the lookup reads bytes this class
 * wrote.
 */
using ExampleHost;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets its own folder;
    /// LocalRules is the rules file inside it.
    /// </summary>
    private readonly string dir = HostFixture.NewFolder();
    private string LocalRules => Path.Combine(dir, CustomTitlePlugin.MyCustomTitleRulePath);

    /// <summary>
    /// Calls read until it returns expected, sleeping 50 ms between tries, for at most 100 sleeps
    /// (about five seconds). It returns the last result either way, so on timeout the caller's
    /// Assert.Equal shows what was actually seen.
    /// </summary>
    private static string Poll(Func<string> read, string expected)
    {
        var result = read();
        for (var i = 0; i < 100 && result != expected; i++, result = read())
            Thread.Sleep(50);
        return result;
    }

    [Fact]
    public void RulesFileGivesDocumentAndReloadsWhenEdited()
    {
        var host = HostFixture.StartPart(typeof(CustomTitlePlugin), dir);
        // A rule is one tab-separated line: the process name, then a title pattern whose first
        // group becomes both the group and the document name, as the expected "report.txt |
        // report.txt" shows.
        File.AppendAllText(LocalRules, "notepad\t^(.*) - Notepad$\n");
        Assert.Equal("document: report.txt | report.txt | CustomDocument", Example.Run(host, "window notepad 7 report.txt - Notepad"));

        // The rewritten rule has to be picked up without restarting the host. Its first pattern
        // now gives the group "report", and the pattern after the sixth tab, with its replacement
        // "$1 (edited)", gives the name "report.txt (edited)". The reload may lag the write, so
        // Poll retries until the answer changes.
        File.WriteAllText(LocalRules, "notepad\t^(.*)\\.txt - Notepad$\t\t\t\t\t^(.*) - Notepad$\t$1 (edited)\n");
        Assert.Equal("document: report | report.txt (edited) | CustomDocument",
            Poll(() => Example.Run(host, "window notepad 8 report.txt - Notepad"), "document: report | report.txt (edited) | CustomDocument"));
    }

    /// <summary>
    /// Expected cases: a legacy file equal to what a fresh start writes is deleted and the existing
    /// local file is kept. An edited legacy file with no local file becomes the local file. An
    /// edited legacy file next to a local file is left in place and the local file is untouched.
    /// With neither file, the local file starts as the fresh-start rules, which begin with "#
    /// Custom title rules".
    /// </summary>
    [Theory]
    [InlineData("resource", "edited local", false, "edited local")]
    [InlineData("edited legacy", null, false, "edited legacy")]
    [InlineData("edited legacy", "edited local", true, "edited local")]
    [InlineData(null, null, false, "# Custom title rules")]
    public void StartSetsUpLocalRulesFile(string legacy, string local, bool legacyStays, string expectedLocal)
    {
        // A first start in an empty folder yields the rules a fresh start writes; the first case
        // uses them as an unchanged legacy file.
        var resourceDir = HostFixture.NewFolder();
        HostFixture.StartPart(typeof(CustomTitlePlugin), resourceDir);
        var resource = File.ReadAllText(Path.Combine(resourceDir, CustomTitlePlugin.MyCustomTitleRulePath));
        var legacyFile = Path.Combine(dir, "LEGACY_RULES_FILE");
        if (legacy != null)
            File.WriteAllText(legacyFile, legacy == "resource" ? resource : legacy);
        if (local != null)
            File.WriteAllText(LocalRules, local);

        HostFixture.StartPart(typeof(CustomTitlePlugin), dir);
        Assert.Equal(legacyStays, File.Exists(legacyFile));
        Assert.StartsWith(expectedLocal, File.ReadAllText(LocalRules));
    }

    /// <summary>
    /// As the cases show, the pattern after the first tab gives group and name from its first
    /// group, so "Report - App" gives "Report | Report". A "$2" after the fourth tab replaces both,
    /// so "Yearly Report - App" gives "Report". A pattern after the sixth tab is matched against
    /// the title for the name alone, by its first group or by the replacement after the seventh tab
    /// ("draft"). Another process, a leading "#" or a pattern that does not match gives no
    /// document.
    /// </summary>
    [Theory]
    [InlineData("app\t^(.*) - App$", "Report - App", "Report | Report")]
    [InlineData("app\t^(\\w+) (\\w+) - App$\t\t\t$2", "Yearly Report - App", "Report | Report")]
    [InlineData("app\t^(.*) - App$\t\t\t\t\t^(\\w+)", "Report draft - App", "Report draft | Report")]
    [InlineData("app\t^(.*) - App$\t\t\t\t\t^(\\w+) (\\w+) - App$\t$2", "Report draft - App", "Report draft | draft")]
    [InlineData("other\t^(.*) - App$", "Report - App", "none")]
    [InlineData("# app\t^(.*) - App$", "Report - App", "none")]
    [InlineData("app\t^(.*) - Other$", "Report - App", "none")]
    public void Rules(string rule, string title, string expected)
    {
        var rulesDir = HostFixture.NewFolder();
        File.WriteAllText(Path.Combine(rulesDir, CustomTitlePlugin.MyCustomTitleRulePath), rule + "\n");
        var retriever = new CustomTitleRetreiver(dir, rulesDir, new JumpListRecentFileRetriever());
        // ProcessName "APP" against the rule's "app" shows that process names match regardless of
        // case.
        var document = retriever.GetDocument(new ApplicationInfo { ProcessName = "APP", ProcessId = 1, WindowTitle = title });
        Assert.Equal(expected, document == null ? "none" : document.DocumentGroupName + " | " + document.DocumentName);
    }

    [Fact]
    public void WindowCacheKeepsDocumentForSameWindowAndCountsRetries()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "app", ProcessId = 1, WindowTitle = "a", WindowHandle = 5 };
        var document = new DocumentInfo { DocumentName = "a" };
        cache.Cache(window, document);
        Assert.Same(document, cache.GetOrClearFromCache(window));
        // A lookup for another window handle misses and also clears the entry, so the next lookup,
        // even for the first window, gets null.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "app", ProcessId = 1, WindowTitle = "a", WindowHandle = 6 }));
        Assert.Null(cache.GetOrClearFromCache(window));

        // Seven failed attempts (true) stay within the limit, and the eighth call reports it
        // exceeded.
        for (var i = 1; i < 8; i++)
            Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.True(cache.CheckJumpListFileRetryExceeded(true));
        cache.Cache(window, document);
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "app", ProcessId = 2, WindowTitle = "a", WindowHandle = 5 }));
        // Passing false gives false, even right after the limit was exceeded.
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
    }

    /// <summary>
    /// A file directly in C:\Docs and the folder itself count, case is ignored, and a file in a
    /// subfolder or in a folder whose name only starts with "Docs" does not count; null gives
    /// false.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Docs\a.txt", true)]
    [InlineData(@"C:\Docs", true)]
    [InlineData(@"c:\docs\A.TXT", true)]
    [InlineData(@"C:\Docs\sub\a.txt", false)]
    [InlineData(@"C:\Docsx\a.txt", false)]
    [InlineData(null, false)]
    public void DirectChildPath(string path, bool expected) =>
        Assert.Equal(expected, JumpListRecentFileRetriever.IsDirectChildPath(path, @"C:\Docs"));

    [Fact]
    public void EnabledJumpListNamesNewestFileInTitleFolder()
    {
        var config = HostFixture.NewFolder();
        // The test builds Microsoft\Windows\Recent\AutomaticDestinations under this folder and
        // expects the lookup to read from there; the variable is set for the whole process.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var jumpLists = Directory.CreateDirectory(Path.Combine(config, @"Microsoft\Windows\Recent\AutomaticDestinations")).FullName;
        var now = DateTimeOffset.Now;
        // The newest entry overall lies outside C:\Docs and a newer one sits in a subfolder, so
        // only new.txt (two hours old) and old.txt (three hours old) are direct children, and
        // new.txt wins.
        WriteJumpList(Path.Combine(jumpLists, "1b4dd67f29cb1962.automaticDestinations-ms"),
            (@"C:\Docs\old.txt", now.AddHours(-3)), (@"C:\Docs\sub\newer.txt", now.AddHours(-1)),
            (@"C:\Other\newest.txt", now), (@"C:\Docs\new.txt", now.AddHours(-2)));
        var host = HostFixture.StartPart(typeof(CustomTitlePlugin), dir);
        File.AppendAllText(LocalRules, "viewer\t^(.*) - Viewer$\n");

        // Before CustomTitle.Enabled is set, the title's folder itself is the document name;
        // afterwards the newest direct child from the jump list is.
        Assert.Equal(@"document: C:\Docs | C:\Docs | CustomDocument", Example.Run(host, @"window viewer 3 C:\Docs - Viewer"));
        Example.Run(host, "set CustomTitle.Enabled true");
        Assert.Equal(@"document: C:\Docs | C:\Docs\new.txt | CustomDocument", Example.Run(host, @"window viewer 4 C:\Docs - Viewer"));
    }

    [Fact]
    public void MissingJumpListFolderIsAFailedLookUp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", HostFixture.NewFolder());
        // With no AutomaticDestinations folder under the configured root, the lookup gives no path
        // and false.
        Assert.Equal(((string)null, false), new JumpListRecentFileRetriever().GetRecentFilePathDocument(@"C:\Docs", 1));
    }

    /// <summary>An automatic jump-list file as Windows 10 writes it: a DestList stream of version 4 in a compound file.</summary>
    private static void WriteJumpList(string path, params (string Path, DateTimeOffset LastModified)[] entries)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        // Header: version 4 and the entry count, padded with 24 zero bytes to 32 bytes, the length
        // the reader skips before the first entry.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            // The FILETIME goes at offset 96 and, after 20 more zero bytes, the character count at
            // 124; these are the offsets the reader uses for any version other than 1, and the
            // UTF-16 path follows the count.
            writer.Write(new byte[96]);
            writer.Write(entry.LastModified.ToFileTime());
            writer.Write(new byte[20]);
            writer.Write((ushort)entry.Path.Length);
            writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.Path));
            // The four-byte zero trailer that the reader steps over after each path when the
            // version is not 1.
            writer.Write(0);
        }
        // The bytes become the DestList stream of a new compound file, the only stream the reader
        // opens.
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(data.ToArray());
    }
}
