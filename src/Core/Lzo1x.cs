/*
 * Decompresses one LZO1X stream from a source range into a fixed-size destination range. It throws
 * InvalidDataException if a literal copy or a match would run past the destination, or if a match
 * reaches before dstPos. A state machine walks the instruction bytes: literal runs go through
 * CopyLiterals and back-references through CopyMatch. After each match, the low two bits of its
 * instruction choose either up to three trailing literals or a new literal-run opcode. Decoding
 * stops only at the end-of-stream match, which must leave the output exactly full.
 */
namespace DradeVan.Core;

/// <summary>
/// LZO1X decompression.
/// </summary>
internal static class Lzo1x
{
    public static void Decompress(byte[] src, int srcPos, int srcLen, byte[] dst, int dstPos, int dstLen)
    {
        var ip = srcPos;
        var op = dstPos;
        var opEnd = dstPos + dstLen;
        var ipEnd = srcPos + srcLen;

        // A length too large for its opcode is stored as zero bytes worth 255 each, followed by
        // one non-zero byte. For example, bytes 0,0,5 with base 15 give 510+15+5 = 530.
        static int Extended(byte[] s, ref int p, int baseLength)
        {
            long n = 0;
            while (s[p] == 0) { n += 255; p++; }
            return (int)(n + baseLength + s[p++]);
        }

        void CopyLiterals(int count)
        {
            if (op + count > opEnd || ip + count > ipEnd) throw new InvalidDataException("lzo: literal overrun");
            Buffer.BlockCopy(src, ip, dst, op, count);
            ip += count;
            op += count;
        }

        void CopyMatch(int distance, int length)
        {
            var m = op - distance;
            if (m < dstPos || op + length > opEnd) throw new InvalidDataException("lzo: bad match");
            // Byte-by-byte: distance can be < length, which is how LZO does RLE.
            for (var i = 0; i < length; i++) dst[op + i] = dst[m + i];
            op += length;
        }

        int t;
        State state;
        // A first byte above 17 encodes an opening literal run of byte-17. Counts below 4 are
        // copied as trailing literals before the next instruction; larger counts are copied at
        // once.
        if (src[ip] > 17)
        {
            t = src[ip++] - 17;
            if (t < 4) state = State.MatchNext;
            else { CopyLiterals(t); state = State.FirstLiteralRun; }
        }
        else
        {
            t = 0;
            state = State.Literals;
        }

        for (;;)
        {
            if (state == State.Literals)
            {
                t = src[ip++];
                if (t >= 16) state = State.Match;
                else
                {
                    // A zero count switches to the extended form, and three is always added, so an
                    // opcode of 1 copies 4 literals.
                    CopyLiterals((t == 0 ? Extended(src, ref ip, 15) : t) + 3);
                    state = State.FirstLiteralRun;
                }
                continue;
            }

            if (state == State.FirstLiteralRun)
            {
                t = src[ip++];
                if (t >= 16) state = State.Match;
                else
                {
                    // Right after a literal run, an opcode below 16 is a 3-byte match beyond 2048.
                    // For example, t=4 with next byte 1 gives distance 2049+1+4 = 2054.
                    CopyMatch((1 + 0x0800) + (t >> 2) + (src[ip++] << 2), 3);
                    state = State.MatchDone;
                }
                continue;
            }

            if (state == State.Match)
            {
                if (t >= 64)
                {
                    // Two-byte form: the length comes from the top three bits, and the distance
                    // from three middle bits plus the next byte. For example, t=100 with next byte
                    // 2 gives length 4 and distance 1+1+16 = 18.
                    CopyMatch(1 + ((t >> 2) & 7) + (src[ip++] << 3), (t >> 5) - 1 + 2);
                }
                else if (t >= 32)
                {
                    var length = (t & 31) == 0 ? Extended(src, ref ip, 31) + 2 : (t & 31) + 2;
                    // The distance is spread over the two following bytes, and their low two bits
                    // are left for the trailing-literal count read in MatchDone.
                    var distance = 1 + (src[ip] >> 2) + (src[ip + 1] << 6);
                    ip += 2;
                    CopyMatch(distance, length);
                }
                else if (t >= 16)
                {
                    var length = (t & 7) == 0 ? Extended(src, ref ip, 7) : t & 7;
                    // Bit 3 of t supplies the distance's high bit, and non-zero distances are
                    // offset by 16384. A zero distance, as in 0x11 0x00 0x00, is the end marker.
                    var distance = ((t & 8) << 11) + (src[ip] >> 2) + (src[ip + 1] << 6);
                    ip += 2;
                    if (distance == 0)
                    {
                        if (op != opEnd) throw new InvalidDataException("lzo: short output");
                        return;   // end-of-stream marker
                    }
                    CopyMatch(distance + 16384, length + 2);
                }
                else
                {
                    CopyMatch(1 + (t >> 2) + (src[ip++] << 2), 2);
                }
                state = State.MatchDone;
                continue;
            }

            if (state == State.MatchDone)
            {
                // The count comes from the byte two before the read position. For two-byte
                // instructions that is the opcode; for longer ones it is the first distance byte.
                t = src[ip - 2] & 3;                    // trailing literal count
                state = t == 0 ? State.Literals : State.MatchNext;
                continue;
            }

            // MatchNext
            CopyLiterals(t);
            // After trailing literals the next byte is always read as a match instruction, never
            // as a literal-run opcode.
            t = src[ip++];
            state = State.Match;
        }
    }

    private enum State { Literals, FirstLiteralRun, Match, MatchDone, MatchNext }
}
