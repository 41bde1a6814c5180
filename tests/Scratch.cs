using System.Text;

namespace DradeVan.Tests;

/// <summary>Temporary folders and the game data the tests write into them.</summary>
internal static class Scratch
{
    public static string Folder()
    {
        // A GUID in the name keeps the folders of different tests and runs apart.
        var path = Path.Combine(Path.GetTempPath(), "lanvaren-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Walks up from the test output folder to the first folder that contains "stubs", and joins
    /// the parts onto it.
    /// </summary>
    public static string RepoFile(params string[] parts)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir)!;
        return Path.Combine([dir, .. parts]);
    }

    /// <summary>The game stand-in copied into a folder of its own.</summary>
    public static string GameExe()
    {
        var exe = Path.Combine(Folder(), "lanvaren_impact.exe");
        File.Copy(RepoFile("stubs", "lanvaren_impact.exe"), exe);
        return exe;
    }

    /// <summary>A game folder: default.xex (not the known one) and LANVARENGame/CookedXenon.</summary>
    public static string GameFolder(string? under = null, string name = "game")
    {
        var folder = Path.Combine(under ?? Folder(), name);
        Directory.CreateDirectory(Path.Combine(folder, "LANVARENGame", "CookedXenon"));
        File.WriteAllText(Path.Combine(folder, "default.xex"), "XEX2");
        return folder;
    }

    private sealed class Node
    {
        public byte[]? Data;
        /// <summary>
        /// Ordinal case-insensitive, so paths differing only in case share a node, and this sorted
        /// order is the one the record tree is balanced over.
        /// </summary>
        public readonly SortedDictionary<string, Node> Children = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An Xbox 360 disc image with the data area at the start of the file: the volume descriptor
    /// 0x10000 bytes in, then every directory table as a balanced binary tree of records.
    /// </summary>
    public static void WriteIso(string path, Dictionary<string, byte[]> files)
    {
        var root = new Node();
        foreach (var (name, data) in files)
        {
            var node = root;
            foreach (var part in name.Split('/'))
            {
                if (!node.Children.TryGetValue(part, out var child))
                    node.Children[part] = child = new Node();
                node = child;
            }
            node.Data = data;
        }

        using var image = new FileStream(path, FileMode.Create);
        // 0x10800 / 0x800 = 33, so data begins in the sector right after the 2048-byte descriptor,
        // which sits at 0x10000 (sector 32).
        var next = 0x10800u / 0x800;
        (uint Sector, uint Size) Put(byte[] data)
        {
            // Writes at the next free sector and advances by whole sectors, at least one even for
            // empty data. For example, 5000 bytes take (5000 + 2047) / 2048 = 3 sectors.
            image.Position = next * 0x800L;
            image.Write(data);
            var at = next;
            next += (uint)Math.Max(1, (data.Length + 0x7FF) / 0x800);
            return (at, (uint)data.Length);
        }

        (uint, uint) Place(Node dir)
        {
            // Each child is placed first, recursively, so its sector and size are known when this
            // table is built. The table itself is written last.
            var records = dir.Children.Select(c => (Name: c.Key, IsDir: c.Value.Data is null,
                Where: c.Value.Data is { } d ? Put(d) : Place(c.Value))).ToList();
            // Laid out in pre-order, so the tree's root is the record at offset 0.
            var order = new List<int>();
            var left = new Dictionary<int, int>();
            var right = new Dictionary<int, int>();
            // The middle record of each sorted range becomes its root. For example, 4 records give
            // root 1 with left child 0 and right child 2, and 3 becomes the right child of 2.
            int Tree(int lo, int hi)
            {
                if (lo > hi) return -1;
                var mid = (lo + hi) / 2;
                order.Add(mid);
                left[mid] = Tree(lo, mid - 1);
                right[mid] = Tree(mid + 1, hi);
                return mid;
            }
            Tree(0, records.Count - 1);

            var offsets = new Dictionary<int, int>();
            var size = 0;
            // Each record takes 14 bytes plus its name, rounded up to a multiple of 4 because
            // links count 4-byte units. For example, "default.xex" takes 14 + 11 = 25, rounded up
            // to 28.
            foreach (var i in order) { offsets[i] = size; size += (14 + records[i].Name.Length + 3) & ~3; }
            var table = new byte[size];
            foreach (var i in order)
            {
                var o = offsets[i];
                // A link is the child's offset divided by 4, and 0 means no child. This is
                // unambiguous because the root is always first, at offset 0.
                BitConverter.TryWriteBytes(table.AsSpan(o), (ushort)(left[i] < 0 ? 0 : offsets[left[i]] / 4));
                BitConverter.TryWriteBytes(table.AsSpan(o + 2), (ushort)(right[i] < 0 ? 0 : offsets[right[i]] / 4));
                BitConverter.TryWriteBytes(table.AsSpan(o + 4), records[i].Where.Item1);
                BitConverter.TryWriteBytes(table.AsSpan(o + 8), records[i].Where.Item2);
                // 0x10 marks a directory and 0x80 a file.
                table[o + 12] = (byte)(records[i].IsDir ? 0x10 : 0x80);
                table[o + 13] = (byte)records[i].Name.Length;
                Encoding.ASCII.GetBytes(records[i].Name, table.AsSpan(o + 14));
            }
            return Put(table);
        }

        var (rootSector, rootSize) = Place(root);
        var header = new byte[0x800];
        Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA", header);
        // The root table's sector goes at byte 20 and its size at byte 24, both in BitConverter's
        // byte order.
        BitConverter.TryWriteBytes(header.AsSpan(20), rootSector);
        BitConverter.TryWriteBytes(header.AsSpan(24), rootSize);
        image.Position = 0x10000;
        image.Write(header);
    }
}
