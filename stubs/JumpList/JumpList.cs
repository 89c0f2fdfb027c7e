// Stand-in of the JumpList package (not served here), with only the members the CustomTitle part calls.
// It really reads an automatic jump-list file: an OLE compound file whose DestList stream lists the entries.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            return new AutomaticDestination(path, ReadDestList(data));
        }

        /// <summary>
        /// A 32-byte header (version, entry count, ...) and then the entries: the last-modified FILETIME, the path length
        /// in characters and the UTF-16 path sit at offsets that depend on the version (1: Windows 7 and 8, else 10+).
        /// </summary>
        private static List<DestListEntry> ReadDestList(byte[] data)
        {
            var version = BitConverter.ToInt32(data, 0);
            var count = BitConverter.ToInt32(data, 4);
            var (timeOffset, lengthOffset, trailer) = version == 1 ? (100, 112, 0) : (96, 124, 4);
            var entries = new List<DestListEntry>();
            for (int i = 0, offset = 32; i < count; i++)
            {
                var length = BitConverter.ToUInt16(data, offset + lengthOffset);
                entries.Add(new DestListEntry(
                    Encoding.Unicode.GetString(data, offset + lengthOffset + 2, length * 2),
                    DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, offset + timeOffset))));
                offset += lengthOffset + 2 + length * 2 + trailer;
            }
            return entries;
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination(string sourceFile, List<DestListEntry> entries)
    {
        public string SourceFile { get; } = sourceFile;
        public List<DestListEntry> DestListEntries { get; } = entries;
        /// <summary>The app ID is the file name's part before the first dot.</summary>
        public AppIdInfo AppId { get; } = new(Path.GetFileName(sourceFile).Split('.')[0]);
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }
}
