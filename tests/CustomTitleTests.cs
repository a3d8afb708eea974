/*
 * Exercises the custom title retriever, which turns a window title into a group and a name through
 * tab-separated rules of process name and regular expressions in the rules file. The tests cover
 * where that file comes from, how capture groups and replacement columns fill group and name, and
 * that edited rules and changed titles show up only after a delay. With the SourceXML setting on,
 * the name is widened to a full path found in a jump list under the shared application data
 * folder. WriteJumpList writes such a list with OpenMcdf, field by field, in the layout the jump
 * list reader reads back.
 */
using System.Text;
using OpenMcdf;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    private const string Rules = "plugins/Plugins.CustomTitle/patterns.txt";

    /// <summary>
    /// AppData is static, so jump lists written here outlast the test that writes them and are seen
    /// by every later host.
    /// </summary>
    private static readonly string JumpLists = Path.Combine(TestHost.AppData, @"Microsoft\Windows\Recent\AutomaticDestinations");

    /// <summary>A jump list whose DestList stream, of this version, holds these paths in the published layout.</summary>
    private static void WriteJumpList(string appId, int version, params string[] paths)
    {
        Directory.CreateDirectory(JumpLists);
        using var root = RootStorage.Create(Path.Combine(JumpLists, appId + ".automaticDestinations-ms"));
        using var stream = root.CreateStream("DestList");
        using var writer = new BinaryWriter(stream, Encoding.Unicode);
        // Header of 32 bytes: version, entry count, then 24 zero bytes (4 + 4 + 24 = 32).
        writer.Write(version);
        writer.Write(paths.Length);
        writer.Write(new byte[24]);
        foreach (var path in paths)
        {
            // 100 bytes of identifiers per entry (8 + 64 + 16 + 12), the same size the reader
            // skips before the file time.
            writer.Write(new byte[8 + 4 * 16 + 16 + 12]);
            writer.Write(DateTime.Now.ToFileTime());
            // Pin status alone (4 bytes) for version 1; for version 2 and above, pin status plus
            // 16 more bytes, 20 in all.
            writer.Write(new byte[version >= 2 ? 20 : 4]);
            // Length in UTF-16 characters, then the characters; the writer uses Encoding.Unicode,
            // so each takes two bytes.
            writer.Write((short)path.Length);
            writer.Write(path.ToCharArray());
            // Version 2 and above end each entry with four more bytes, which the reader skips.
            if (version >= 2)
                writer.Write(0);
        }
    }

    [Fact]
    public void Rules_file_is_created_or_moved_into_the_content_folder()
    {
        using (var fresh = new TestHost())
        {
            // Reading Host builds the plugin host, which creates the default rules file; no
            // command is run.
            _ = fresh.Host;
            Assert.StartsWith("# ", File.ReadAllText(Path.Combine(fresh.DataDir, Rules)));
        }

        using var migrated = new TestHost();
        // An old rules file at the data folder's root is picked up and then removed.
        var oldRules = migrated.Write("custom-title.customrules", "notepad\t^(.+?) - Notepad$\n");
        Assert.Equal("CustomTitleRetreiver: a.txt | a.txt | text", migrated.Run("document notepad 1 - a.txt - Notepad"));
        Assert.False(File.Exists(oldRules));
    }

    [Fact]
    public void Rules_give_group_and_name_from_capture_groups_or_replacements()
    {
        using var host = new TestHost();
        // Columns are process, title pattern, name pattern, two more columns and a replacement:
        // report.txt is captured as group, and the name pattern turns it into report; the Word
        // rule leaves columns three and four empty and gives Plan.docx to both.
        host.Write(Rules, "notepad\t^(.+?) - Notepad$\t^(.+?)\\.\n" +
                          "winword\t^(.+) - Word$\t\t\t$1.docx\n");

        Assert.Equal("CustomTitleRetreiver: report.txt | report | text", host.Run("document notepad 1 - report.txt - Notepad"));
        // WINWORD finds the winword rule, so the process name matches regardless of case.
        Assert.Equal("CustomTitleRetreiver: Plan.docx | Plan.docx | text", host.Run("document WINWORD 2 - Plan - Word"));
        Assert.Equal("none", host.Run("document notepad 3 - Untitled"));
        // The title fits the Notepad pattern, but no rule is written for calc.
        Assert.Equal("none", host.Run("document calc 4 - x - Notepad"));
    }

    [Fact]
    public void Rule_edited_while_running_is_used_at_the_next_document()
    {
        using var host = new TestHost();
        host.Write(Rules, "notepad\t^(.+?) - Notepad$\n");
        Assert.Equal("CustomTitleRetreiver: a.txt | a.txt | text", host.Run("document notepad 1 - a.txt - Notepad"));

        host.Write(Rules, "notepad\t^(.+?)\\.txt - Notepad$\n");
        var answer = "";
        // Up to 50 tries, 100 ms apart (about five seconds); each try uses a new window id, so an
        // answer kept for an earlier window, as the next test shows happens, cannot hide the new
        // rule.
        for (var i = 0; i < 50 && answer != "CustomTitleRetreiver: a | a | text"; i++, Thread.Sleep(100))
            answer = host.Run($"document notepad {100 + i} - a.txt - Notepad");
        Assert.Equal("CustomTitleRetreiver: a | a | text", answer);
    }

    [Fact]
    public void Window_whose_title_changes_gets_the_new_document_once_the_cache_ages()
    {
        using var host = new TestHost();
        host.Write(Rules, "notepad\t^(.+?) - Notepad$\n");
        Assert.Equal("CustomTitleRetreiver: a.txt | a.txt | text", host.Run("document notepad 22 - a.txt - Notepad"));
        // Three seconds let the answer kept for window 22 age; the test relies on this to see
        // b.txt.
        Thread.Sleep(3000);
        Assert.Equal("CustomTitleRetreiver: b.txt | b.txt | text", host.Run("document notepad 22 - b.txt - Notepad"));
    }

    [Fact]
    public void Name_is_the_full_path_from_the_jump_lists_when_switched_on()
    {
        WriteJumpList("5f7b5f1e01b83767", 4, "/home/user/docs/report.txt", "/home/user/other.txt");
        // Only the list under the first app id resolves a name here; notes.txt, which is listed
        // under this other id, keeps its rule value.
        WriteJumpList("{C35CB9C0-CEDA-47DB-A7CD-406E35903C7B}", 4, "/ignored/notes.txt");
        using var on = new TestHost();
        on.Write("settings.json", """{ "SourceXML": true }""");
        on.Write(Rules, "notepad\t^(.+?) - Notepad$\n");
        Assert.Equal("CustomTitleRetreiver: report.txt | /home/user/docs/report.txt | text", on.Run("document notepad 1 - report.txt - Notepad"));
        Assert.Equal("CustomTitleRetreiver: notes.txt | notes.txt | text", on.Run("document notepad 2 - notes.txt - Notepad"));

        // Without the setting, the same jump list leaves the name as the rule gave it.
        using var off = new TestHost();
        off.Write(Rules, "notepad\t^(.+?) - Notepad$\n");
        Assert.Equal("CustomTitleRetreiver: report.txt | report.txt | text", off.Run("document notepad 1 - report.txt - Notepad"));
    }

    [Fact]
    public void Unreadable_jump_list_gives_the_rule_value_uncached()
    {
        Directory.CreateDirectory(JumpLists);
        var broken = Path.Combine(JumpLists, "0000000000000000.automaticDestinations-ms");
        // Not an OLE compound file, so reading it fails.
        File.WriteAllText(broken, "not a compound file");
        using var host = new TestHost();
        host.Write("settings.json", """{ "SourceXML": true }""");
        host.Write(Rules, "notepad\t^(.+?) - Notepad$\n");
        try
        {
            Assert.Equal("CustomTitleRetreiver: plan.txt | plan.txt | text", host.Run("document notepad 1 - plan.txt - Notepad"));
        }
        finally
        {
            // Removed in any case, since the shared folder would hand the broken file to every
            // later test.
            File.Delete(broken);
        }

        // Same window id 1 as above: the full path now found proves the failed read was not kept
        // as the answer.
        WriteJumpList("1b4dd67f29cb1962", 1, "/home/user/plan.txt");
        Assert.Equal("CustomTitleRetreiver: plan.txt | /home/user/plan.txt | text", host.Run("document notepad 1 - plan.txt - Notepad"));
    }
}
