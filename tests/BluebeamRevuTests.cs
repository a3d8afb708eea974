/*
 * Checks that the Bluebeam Revu retriever maps a window title, or a bare full path, to a file
 * listed in the program's project index. WriteIndex writes that index under the shared application
 * data folder, which every TestHost shares and none deletes, so an index written here stays for
 * later tests. The missing-index test asks for version 19, which no test here writes.
 */
using System.Text;
using Xunit;

namespace Tests;

public class BluebeamRevuTests
{
    /// <summary>An index file as Bluebeam Revu writes it for that major version.</summary>
    private static void WriteIndex(int version, params (string Folder, string Name)[] documents)
    {
        // The folder carries the major version, so a command whose version field is 21 reads this
        // index, while 19 or '-' finds none.
        var folder = Path.Combine(TestHost.AppData, $"Bluebeam Software\\{version}");
        Directory.CreateDirectory(folder);
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, ".\\Cache\\USER\\PROJECTINDEX")), Encoding.UTF8);
        // Header: an eight-byte zero, a four-byte zero, then the entry count as an unsigned 32-bit
        // number.
        writer.Write(0L);
        writer.Write(0u);
        writer.Write((uint)documents.Length);
        foreach (var (documentFolder, name) in documents)
        {
            // Each entry: an eight-byte zero and a true flag, then folder and file name as
            // length-prefixed UTF-8 strings, the current time in ticks, the version and two more
            // strings.
            writer.Write(0L);
            writer.Write(true);
            writer.Write(documentFolder);
            writer.Write(name);
            writer.Write(DateTime.Now.Ticks);
            writer.Write(version);
            writer.Write("Bluebeam");
            writer.Write("Revu ");
        }
    }

    [Fact]
    public void Document_is_the_indexed_file_of_the_window_title()
    {
        WriteIndex(21, ("/projects/site", "Plan A.pdf"), ("/projects/site", "Notes.pdf"));
        using var host = new TestHost();

        // The answer joins folder and name into the full path and gives Pdf as the type.
        Assert.Equal("BluebeamRevuRetriever: Plan A.pdf | /projects/site/Plan A.pdf | Pdf",
            host.Run("document Revu 10 21 Plan A.pdf - Bluebeam Revu x64"));
        Assert.Equal("BluebeamRevuRetriever: Notes.pdf | /projects/site/Notes.pdf | Pdf",
            host.Run("document Revu 10 21 /projects/site/Notes.pdf"));
        // Start Page names no indexed file, so there is no document.
        Assert.Equal("none", host.Run("document Revu 10 21 Start Page - Bluebeam Revu x64"));
        // Same title as above, but with '-' in place of the version, so no index is read.
        Assert.Equal("none", host.Run("document Revu 10 - Plan A.pdf - Bluebeam Revu x64"));
    }

    [Fact]
    public void Missing_index_file_gives_no_document()
    {
        using var host = new TestHost();

        Assert.Equal("none", host.Run("document Revu 10 19 Plan A.pdf - Bluebeam Revu x64"));
    }
}
