using System.Text;

namespace DradeVan.Core;

/// <summary>
/// Reading game files wherever they live: in an extracted folder (the usual arrangement
/// on the drive) or straight out of the Xbox 360 disc image (.iso), so a game can be
/// launched from the image without copying it out first.
/// </summary>
/// <remarks>
/// Paths are plain relative strings ("Splash/LANVAREN_Load.bmp"). The iso path is a read-only
/// view of the disc's own filesystem: it finds the data partition, walks its directory
/// tree and returns file bytes at their sector runs.
/// </remarks>
public abstract class GameFiles : IDisposable
{
    protected GameFiles(string path) => Path = path;

    /// <summary>The folder, or the .iso file.</summary>
    public string Path { get; }

    public abstract bool IsDiscImage { get; }

    public abstract bool FileExists(string relative);
    public abstract bool DirectoryExists(string relative);

    public abstract byte[]? ReadAllBytes(string relative);

    public virtual void Dispose() { }

    /// <summary>
    /// A folder, the game's .iso disc image, or null for nothing chosen. Throws
    /// InvalidDataException for a file that isn't an Xbox 360 disc image.
    /// </summary>
    public static GameFiles? Open(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A directory is checked first. Any existing file is taken as a disc image, and the
        // constructor rejects those that aren't.
        if (Directory.Exists(path)) return new FolderFiles(path);
        if (File.Exists(path)) return new DiscImageFiles(path);
        return null;
    }

    /// <summary>A fingerprint of a file for caching what's derived from it; null if it's missing.</summary>
    public abstract string? Stamp(string relative);

    /// <summary>
    /// Both slash kinds are accepted. Empty segments are dropped, so "/Splash//x.bmp" and
    /// "Splash\x.bmp" give the same parts.
    /// </summary>
    protected static string[] Split(string relative) =>
        relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
}

internal sealed class FolderFiles : GameFiles
{
    public FolderFiles(string path) : base(path) { }

    public override bool IsDiscImage => false;

    private string Full(string relative)
        => System.IO.Path.Combine([Path, .. Split(relative)]);

    public override bool FileExists(string relative) => System.IO.File.Exists(Full(relative));

    public override bool DirectoryExists(string relative) => Directory.Exists(Full(relative));

    public override byte[]? ReadAllBytes(string relative)
        => System.IO.File.Exists(Full(relative)) ? System.IO.File.ReadAllBytes(Full(relative)) : null;

    public override string? Stamp(string relative)
    {
        var full = Full(relative);
        // Size plus last-write time. Either one changing invalidates what was cached.
        return System.IO.File.Exists(full)
            ? $"{new FileInfo(full).Length}-{System.IO.File.GetLastWriteTimeUtc(full).Ticks}"
            : null;
    }
}

/// <summary>Read-only view of a game's .iso disc image.</summary>
internal sealed class DiscImageFiles : GameFiles
{
    private const int Sector = 0x800;

    private readonly FileStream _stream;
    private readonly long _partition;       // byte offset of the data area inside the file
    private readonly Dir _root;
    /// <summary>
    /// Parsed listings, keyed by the directory's start sector, so each table is read and walked
    /// once per open image.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<string, Entry>> _listed = [];

    public DiscImageFiles(string path) : base(path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var header = new byte[Sector];

            // The first partition offset with a volume descriptor wins.
            foreach (var offset in PartitionOffsets)
            {
                // The descriptor sits FatxOffset bytes into each candidate partition. A short read
                // or a missing magic string moves on to the next offset.
                if (ReadAt(offset + FatxOffset, header) != Sector || !header.AsSpan(0, 20).SequenceEqual(Magic))
                    continue;

                _partition = offset;
                var rootSector = BitConverter.ToUInt32(header, 20);
                var rootSize = BitConverter.ToUInt32(header, 24);
                // break, not continue: a bad root size at the first matching offset falls through
                // to the throw without trying later offsets.
                if (rootSize is < 13 or > 32 * 1024 * 1024)
                    break;              // absurd directory size: not a parsable volume

                _root = new Dir(rootSector, rootSize);
                return;
            }

            throw new InvalidDataException("This file isn't an Xbox 360 disc image.");
        }
        catch
        {
            // On any failure the handle is closed before rethrowing, so a rejected file isn't left
            // open.
            _stream.Dispose();
            throw;
        }
    }

    public override bool IsDiscImage => true;

    public override void Dispose() => _stream.Dispose();

    public override bool FileExists(string relative)
    {
        var entry = Find(relative);
        return entry is { IsDirectory: false };
    }

    public override bool DirectoryExists(string relative)
    {
        var entry = Find(relative);
        return entry is { IsDirectory: true };
    }

    public override byte[]? ReadAllBytes(string relative)
    {
        var entry = Find(relative);
        // Null for a missing entry or a directory. The bytes are one contiguous run starting at
        // the entry's sector.
        if (entry is null || entry.IsDirectory) return null;

        var buffer = new byte[entry.Size];
        // A short read, such as a truncated image, gives null rather than a partial file.
        return ReadAt(_partition + entry.Sector * (long)Sector, buffer) == buffer.Length ? buffer : null;
    }

    public override string? Stamp(string relative)
    {
        var entry = Find(relative);
        if (entry is null || entry.IsDirectory)
            return null;

        var info = new FileInfo(Path);
        // The image's own size and time are combined with the entry's location, so a changed image
        // or a moved file both change the stamp.
        return $"iso-{info.Length}-{info.LastWriteTimeUtc.Ticks}-{entry.Sector}-{entry.Size}";
    }

    private Entry? Find(string relative)
    {
        var dir = _root;
        Entry? last = null;
        // An empty path has no parts, so it gives null. Every part except the last must be a
        // directory.
        var parts = Split(relative);
        for (var i = 0; i < parts.Length; i++)
        {
            if (!List(dir).TryGetValue(parts[i], out last))
                return null;

            if (i < parts.Length - 1)
            {
                if (!last.IsDirectory)
                    return null;
                dir = new Dir(last.Sector, last.Size);
            }
        }

        return last;
    }

    private Dictionary<string, Entry> List(Dir dir)
    {
        if (_listed.TryGetValue(dir.Sector, out var cached))
            return cached;

        // Name lookups ignore case, so "splash/lanvaren_load.bmp" finds Splash/LANVAREN_Load.bmp.
        var entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        if (dir.Size > 0)
        {
            var table = new byte[dir.Size];
            if (ReadAt(_partition + dir.Sector * (long)Sector, table) == table.Length)
                Walk(table, 0, entries, 0);
        }

        // Empty and unreadable tables are cached too, as empty listings.
        _listed[dir.Sector] = entries;
        return entries;
    }

    /// <summary>
    /// A directory table is a binary tree of records (the disc filesystem's standard
    /// layout): the reader lists each node's left subtree, its own name, then its right subtree.
    /// </summary>
    private static void Walk(byte[] table, int ordinal, Dictionary<string, Entry> into, int depth)
    {
        // Records are addressed in 4-byte units, so ordinal 3 starts at byte 12. Each record has a
        // 14-byte header followed by its name.
        var offset = ordinal * 4;
        if (depth > 64 || offset + 14 > table.Length) return;   // cycle/corruption guard

        var left = BitConverter.ToUInt16(table, offset);
        var right = BitConverter.ToUInt16(table, offset + 2);
        var sector = BitConverter.ToUInt32(table, offset + 4);
        var size = BitConverter.ToUInt32(table, offset + 8);
        var attributes = table[offset + 12];
        var nameLength = table[offset + 13];
        // nameLength is a byte, so names are at most 255 characters. A name running past the table
        // ends this branch.
        if (offset + 14 + nameLength > table.Length) return;

        // Order doesn't matter for the dictionary, but the depth cap bounds recursion on a looping
        // or corrupt tree.
        if (left != 0) Walk(table, left, into, depth + 1);

        var name = Encoding.ASCII.GetString(table, offset + 14, nameLength);
        into[name] = new Entry(name, (attributes & FatxDirectory) != 0, sector, size);

        if (right != 0) Walk(table, right, into, depth + 1);
    }

    private int ReadAt(long offset, byte[] buffer)
    {
        // Returns the number of bytes read. An offset outside the file reads nothing.
        if (offset < 0 || offset >= _stream.Length) return 0;
        _stream.Position = offset;

        var total = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full or
        // the file ends.
        while (total < buffer.Length)
        {
            var read = _stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    private const int FatxOffset = 0x10000;
    private const int FatxDirectory = 0x10;
    private static readonly long[] PartitionOffsets = [0, 64288L, 132608L, 34078720L, 265879552L];
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");

    private sealed record Entry(string Name, bool IsDirectory, uint Sector, uint Size);

    private sealed class Dir(uint sector, uint size)
    {
        public uint Sector { get; } = sector;
        public uint Size { get; } = size;
    }
}
