// Stand-in for the jump list reader library: reads the entries of the DestList stream of an
// *.automaticDestinations-ms file (an OLE compound file) with OpenMcdf, as the format is published.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path) => new(path);
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;

        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination
    {
        private const int HeaderSize = 32;
        private const int EntryIdentifiersSize = 8 + 4 * 16 + 16 + 4 + 4 + 4; // checksum, volume and object ids, NetBIOS name, entry number, unknown, access count

        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            AppId = new AppIdInfo(Path.GetFileNameWithoutExtension(sourceFile));
            using var root = RootStorage.OpenRead(sourceFile);
            using var stream = root.OpenStream("DestList");
            DestListEntries = ReadDestList(new BinaryReader(stream, Encoding.Unicode));
        }

        public string SourceFile { get; }

        /// <summary>The application id: the file's name without its extension.</summary>
        public AppIdInfo AppId { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }

        private static DestListEntry[] ReadDestList(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(HeaderSize - 8);
            var entries = new DestListEntry[count];
            for (var i = 0; i < count; i++)
            {
                reader.ReadBytes(EntryIdentifiersSize);
                var lastModified = DateTimeOffset.FromFileTime(reader.ReadInt64());
                reader.ReadInt32(); // pin status
                if (version >= 2)
                    reader.ReadBytes(16); // unknown, access count, unknown
                var path = new string(reader.ReadChars(reader.ReadInt16()));
                if (version >= 2)
                    reader.ReadInt32();
                entries[i] = new DestListEntry(path, lastModified);
            }
            return entries;
        }
    }
}
