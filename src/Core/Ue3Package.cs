/*
 * Parses a big-endian UE3 package into its name, import and export tables, and extracts one
 * Texture2D's mip 0 as RGBA. The constructor first unwraps a wholly LZO-compressed file, then
 * skips the header fields it does not use and fills the three lists. ReadDxt5Texture finds an
 * export by name and class, and walks its tagged properties for the size and format. It then
 * copies the inline bulk data, unwraps it if compressed, and passes it through Xenos untiling,
 * byte swapping and Dxt decoding. FName and ClassName resolve references against the lists built
 * in the constructor.
 */
using System.Buffers.Binary;
using System.Text;

namespace DradeVan.Core;

/// <summary>
/// A reader for the parts of the UE3 package format the launcher needs: the
/// name/import/export tables and pulling one texture's mip 0 back out. Only
/// non-chunk-compressed packages are supported.
/// </summary>
internal sealed class Ue3Package
{
    /// <summary>
    /// Magic value expected at the start of a package and at the start of each compressed wrapper.
    /// </summary>
    private const uint Tag = 0x9E2A83C1;

    private readonly byte[] _data;
    private readonly List<string> _names = [];
    private readonly List<string> _importNames = [];   // index = -value - 1
    /// <summary>
    /// Only the class index, object name, serial size and offset are kept; Offset is an absolute
    /// position in _data.
    /// </summary>
    private readonly List<(int ClassIndex, string Name, int Size, int Offset)> _exports = [];

    public Ue3Package(byte[] file)
    {
        // A fully compressed file is unwrapped before parsing.
        _data = BinaryPrimitives.ReadUInt32LittleEndian(file) == Tag
            ? Unwrap(file, bigEndian: false, at: 0)
            : file;

        var r = new Reader(_data, 0);
        if (r.U32() != Tag) throw new InvalidDataException("not a UE3 package");
        r.U16(); r.U16();                       // versions
        r.I32();                                // header size
        r.Skip(4);
        r.I32();
        r.FString();
        r.U32();
        var nameCount = r.I32();
        var nameOffset = r.I32();
        var exportCount = r.I32();
        var exportOffset = r.I32();
        var importCount = r.I32();
        var importOffset = r.I32();
        r.Skip(16);                             // heritage guid
        var genCount = r.I32();
        r.Skip(genCount * 12);
        r.I32();                                // engine
        r.I32();                                // cookers
        r.U32();                                // package source
        // A non-zero compressed chunk count aborts parsing.
        if (r.I32() != 0)                       // chunk-compressed
            throw new InvalidDataException("chunk-compressed packages aren't supported");

        r.Position = nameOffset;
        // Each name entry is an FString followed by 8 bytes that are skipped.
        for (var i = 0; i < nameCount; i++) { _names.Add(r.FString()); r.Skip(8); }

        r.Position = importOffset;
        for (var i = 0; i < importCount; i++)
        {
            FName(r); FName(r);                 // class package, class
            r.I32();                            // outer
            // Only the object names are kept. Their list position matches the negative references
            // decoded by ClassName.
            _importNames.Add(FName(r));
        }

        r.Position = exportOffset;
        for (var i = 0; i < exportCount; i++)
        {
            var classIndex = r.I32();           // class index
            r.I32(); r.I32();                   // super, outer
            var name = FName(r);
            r.I32();                            // archetype
            r.Skip(8);                          // object flags
            var serialSize = r.I32();
            var serialOffset = r.I32();
            var componentGuids = r.I32();
            // Variable-length parts are skipped by their counts: 12 bytes per component entry, and
            // 4 bytes per net-object entry plus a 16-byte guid.
            r.Skip(componentGuids * 12);
            r.U32();                            // export flags
            var componentEntries = r.I32();
            r.Skip(componentEntries * 4 + 16);  // net objects, guid

            _exports.Add((classIndex, name, serialSize, serialOffset));
        }
    }

    /// <summary>
    /// Reads a DXT5 texture's mip 0, untiles and byte-swaps the Xenon surface,
    /// and decodes it to RGBA.
    /// </summary>
    public (int Width, int Height, byte[] Rgba) ReadDxt5Texture(string name)
    {
        // Find returns the default tuple when nothing matches, so a null Name means the texture is
        // absent.
        var export = _exports.Find(e => e.Name == name && ClassName(e.ClassIndex) == "Texture2D");
        if (export.Name is null)
            throw new InvalidDataException($"{name} not found");

        // The first 4 bytes of the export's serialized data are skipped before the property list.
        var r = new Reader(_data, export.Offset + 4);
        var format = -1;
        var width = 0;
        var height = 0;

        for (;;)
        {
            var prop = FName(r);
            // The property list ends at a tag named None.
            if (prop == "None") break;
            var type = FName(r);
            var size = r.I32();
            var arrayIndex = r.I32();
            // A StructProperty tag carries an extra struct name before its value.
            if (type == "StructProperty") FName(r);
            // A boolean's value is taken as the 4 bytes after its tag, and its size field is not
            // used to advance.
            if (type == "BoolProperty") { r.Skip(4); continue; }

            // Jumping to end after every tag skips unknown properties and any value bytes the
            // switch did not read.
            var end = r.Position + size;
            switch (prop)
            {
                case "SizeX": width = r.I32(); break;
                case "SizeY": height = r.I32(); break;
                case "Format" when size == 1: format = r.U8(); break;  // ByteProperty enum
            }
            r.Position = end;
        }

        // Only format value 7 is accepted as DXT5; any other format, or a missing or non-positive
        // dimension, is rejected.
        if (format != 7 || width <= 0 || height <= 0)
            throw new InvalidDataException($"{name}: not DXT5");

        // 16 bytes after the property list are skipped, then the mip count must be at least one.
        r.Skip(16);
        if (r.I32() < 1) throw new InvalidDataException($"{name}: no mips");

        // FByteBulkData
        r.I32();                                        // flags
        r.I32();                                        // element count
        // This count is taken as the number of payload bytes that follow inline, and they are
        // copied from the current position.
        var bulkCount = r.I32();
        r.I32();                                        // offset

        var mip = new byte[bulkCount];
        Buffer.BlockCopy(_data, r.Position, mip, 0, bulkCount);
        // Compressed bulk data starts with the tag in big-endian order, unlike the whole-file
        // wrapper, which the constructor checks in little-endian order.
        if (BinaryPrimitives.ReadUInt32BigEndian(mip) == Tag)    // compressed bulk data
            mip = Unwrap(mip, bigEndian: true, at: 0);

        var tilesX = width / 4;
        var tilesY = height / 4;
        // Each 4x4 tile is one 16-byte DXT5 block, so the tile grid and block size drive the
        // untiling.
        var untiled = Xenos.Untile(mip, tilesX, tilesY, 16);
        Xenos.Swap16(untiled);    // block contents are big-endian; texel decode wants little
        return (width, height, Dxt.DecodeDxt5(untiled, width, height));
    }

    /// <summary>
    /// Negative indexes refer to imports (-1 is import 0), zero means Class itself, and positive
    /// ones refer to exports (3 is export 2).
    /// </summary>
    private string ClassName(int index) => index < 0
        ? _importNames[-index - 1]
        : index == 0 ? "Class" : _exports[index - 1].Name;

    private string FName(Reader r)
    {
        var n = r.I32();
        var instance = r.I32();
        // An FName is a name-table index plus an instance number. A non-zero instance n yields
        // name_(n-1), so names[5]="Foo" with instance 3 gives Foo_2. An index outside the name
        // table yields "?".
        var name = n >= 0 && n < _names.Count ? _names[n] : "?";
        return instance == 0 ? name : $"{name}_{instance - 1}";
    }

    /// <summary>
    /// Rebuilds a chunked, LZO-compressed payload.
    /// </summary>
    private static byte[] Unwrap(byte[] src, bool bigEndian, int at)
    {
        // Header words are read in the byte order of the data they come from: little-endian for
        // whole files, big-endian for bulk data.
        uint Read(int v) => bigEndian
            ? BinaryPrimitives.ReadUInt32BigEndian(src.AsSpan(v))
            : BinaryPrimitives.ReadUInt32LittleEndian(src.AsSpan(v));

        var maxBlock = Read(at + 4);
        // A block-size word equal to the tag is replaced by 128 KiB.
        if (maxBlock == Tag) maxBlock = 128 * 1024;
        var total = (int)Read(at + 12);
        // The block count rounds up, using long so the addition cannot overflow. For example, a
        // total of 300000 with 131072-byte blocks gives 3 blocks.
        var blocks = (int)((total + (long)maxBlock - 1) / maxBlock);

        var dst = new byte[total];
        // The payload follows the 16-byte header and a table of compressed and uncompressed sizes,
        // 8 bytes per block.
        var offset = at + 16 + 8 * blocks;
        var dstPos = 0;
        for (var i = 0; i < blocks; i++)
        {
            var csize = (int)Read(at + 16 + 8 * i);
            var usize = (int)Read(at + 20 + 8 * i);
            // Each block is decoded as its own LZO stream that must fill exactly usize bytes. Its
            // matches cannot reach into earlier blocks, because dstPos bounds them.
            Lzo1x.Decompress(src, offset, csize, dst, dstPos, usize);
            offset += csize;
            dstPos += usize;
        }
        return dst;
    }

    private sealed class Reader(byte[] data, int position)
    {
        public int Position { get; set; } = position;
        public byte U8() => data[Position++];
        /// <summary>
        /// All multi-byte fields are read big-endian.
        /// </summary>
        public ushort U16() { var v = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(Position)); Position += 2; return v; }
        public int I32() { var v = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(Position)); Position += 4; return v; }
        public uint U32() { var v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(Position)); Position += 4; return v; }
        public void Skip(int n) => Position += n;

        public string FString()
        {
            var len = I32();
            if (len == 0) return "";
            // A positive length counts Latin-1 bytes including a terminator, so a length of 5
            // reads 4 characters and advances 5. A negative length counts big-endian UTF-16
            // characters in the same way.
            if (len > 0)
            {
                var s = Encoding.Latin1.GetString(data, Position, len - 1);
                Position += len;
                return s;
            }
            var ws = Encoding.BigEndianUnicode.GetString(data, Position, (-len - 1) * 2);
            Position += -len * 2;
            return ws;
        }
    }
}
