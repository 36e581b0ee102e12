/*
 * Works on the bytes of an uploaded picture, without decoding it: the type from its magic bytes,
 * the shooting time from its EXIF block, the location taken out of a JPEG's EXIF and XMP in place, PNG and WebP
 * written again without their metadata chunks, and the size from the frame header.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Moments;

/// <summary>JPEG, PNG and WebP at byte level.</summary>
public static class MomentsImage
{
    static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    internal static bool At(byte[] b, int i, string ascii) => i >= 0 && i + ascii.Length <= b.Length && Encoding.ASCII.GetString(b, i, ascii.Length) == ascii;

    /// <summary>".jpg", ".png" or ".webp" by the magic bytes, "" for anything else.</summary>
    public static string Sniff(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ".jpg";
        if (bytes.AsSpan().StartsWith(PngSignature)) return ".png";
        return At(bytes, 0, "RIFF") && At(bytes, 8, "WEBP") ? ".webp" : "";
    }

    public static string ContentType(string ext) => ext switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    /// <summary>An XMP GPS property (exif:GPSLatitude and the like), its value as an attribute or as the element's text.</summary>
    static readonly Regex XmpGps = new(@"(?<![/\w])\w+:GPS\w*(?:\s*=\s*""(?<v>[^""]*)""|\s*=\s*'(?<v>[^']*)'|>(?<v>[^<]*)<)");

    /// <summary>The JPEG's APP1 blocks with this header (Exif by default): where each TIFF header, or what follows the header, starts and where its segment ends.</summary>
    static IEnumerable<(int Tiff, int End)> ExifBlocks(byte[] b, string header = "Exif\0\0")
    {
        var i = 2;
        while (i + 4 <= b.Length && b[i] == 0xFF)
        {
            var marker = b[i + 1];
            if (marker is 0xD9 or 0xDA) yield break;
            var len = b[i + 2] << 8 | b[i + 3];
            if (len < 2 || i + 2 + len > b.Length) yield break;
            if (marker == 0xE1 && At(b, i + 4, header)) yield return (i + 4 + header.Length, i + 2 + len);
            i += 2 + len;
        }
    }

    /// <summary>Reads one TIFF structure inside a byte array, in its own byte order.</summary>
    readonly struct Tiff(byte[] b, int start, int end)
    {
        readonly bool little = b[start] == (byte)'I';
        public int U16(int off) => start + off + 2 <= end ? (little ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(start + off)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(start + off))) : -1;
        public long U32(int off) => start + off + 4 <= end ? (little ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(start + off)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(start + off))) : -1;
        public int FirstIfd => (int)U32(4);

        /// <summary>The entries of the IFD at off: tag, type, count and the offset of the value field.</summary>
        public IEnumerable<(int Tag, int Type, long Count, int Field)> Entries(int off)
        {
            var n = U16(off);
            for (var k = 0; k < n && off >= 0; k++)
            {
                var e = off + 2 + k * 12;
                if (U16(e) < 0 || U32(e + 8) < 0) yield break;
                yield return (U16(e), U16(e + 2), U32(e + 4), e + 8);
            }
        }

        /// <summary>Where an entry's value lies: in the field itself up to four bytes, else at its offset.</summary>
        public int ValueAt(int type, long count, int field)
            => count * (type switch { 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1 }) <= 4 ? field : (int)U32(field);

        public int Size(int type, long count) => (int)Math.Min(count * (type switch { 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1 }), int.MaxValue);
        public int Abs(int off) => start + off;
        public bool Inside(int off, int len) => off >= 0 && len >= 0 && start + off + len <= end;
    }

    /// <summary>EXIF DateTimeOriginal (else DateTime) as yyyy-MM-ddTHH:mm:ss, or "".</summary>
    public static string TakenAt(byte[] jpeg)
    {
        foreach (var (start, end) in ExifBlocks(jpeg))
        {
            if (end - start < 8) continue;
            var t = new Tiff(jpeg, start, end);
            string? found = null;
            foreach (var e in t.Entries(t.FirstIfd))
            {
                if (e.Tag == 0x8769) foreach (var x in t.Entries((int)t.U32(e.Field)))
                    if (x.Tag == 0x9003) return Stamp(jpeg, t, x.Type, x.Count, x.Field) ?? found ?? "";
                if (e.Tag == 0x0132) found = Stamp(jpeg, t, e.Type, e.Count, e.Field);
            }
            if (found is not null) return found;
        }
        return "";
    }

    static string? Stamp(byte[] b, Tiff t, int type, long count, int field)
    {
        var at = t.ValueAt(type, count, field);
        if (type != 2 || count < 19 || !t.Inside(at, 19)) return null;
        return DateTime.TryParseExact(Encoding.ASCII.GetString(b, t.Abs(at), 19), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Blanks the GPS block of every EXIF segment in place: its entries and the values they point
    /// at are zeroed and the block holds no entry any more. The GPS properties of an XMP packet are
    /// overwritten with spaces, so its length stays. True when a byte changed.
    /// </summary>
    public static bool StripLocation(byte[] jpeg)
    {
        var changed = false;
        foreach (var (start, end) in ExifBlocks(jpeg))
        {
            if (end - start < 8) continue;
            var t = new Tiff(jpeg, start, end);
            foreach (var e in t.Entries(t.FirstIfd).Where(e => e.Tag == 0x8825).ToList())
            {
                var gps = (int)t.U32(e.Field);
                var entries = t.Entries(gps).ToList();
                if (entries.Count == 0) continue;
                foreach (var x in entries)
                {
                    var at = t.ValueAt(x.Type, x.Count, x.Field);
                    var size = t.Size(x.Type, x.Count);
                    if (at != x.Field && t.Inside(at, size)) Array.Clear(jpeg, t.Abs(at), size);
                }
                Array.Clear(jpeg, t.Abs(gps), 2 + entries.Count * 12);
                changed = true;
            }
        }
        foreach (var (start, end) in ExifBlocks(jpeg, "http://ns.adobe.com/xap/1.0/\0"))
            foreach (var value in XmpGps.Matches(Encoding.Latin1.GetString(jpeg, start, end - start)).Select(m => m.Groups["v"]))
                if (!string.IsNullOrWhiteSpace(value.Value)) { Array.Fill(jpeg, (byte)' ', start + value.Index, value.Length); changed = true; }
        return changed;
    }

    /// <summary>
    /// A PNG without its text, EXIF and time chunks, or a WebP without its EXIF and XMP chunks;
    /// null when the file can't be read as such.
    /// </summary>
    public static byte[]? WithoutMetadata(byte[] bytes, string ext)
    {
        using var o = new MemoryStream();
        if (ext == ".png" && Sniff(bytes) == ".png")
        {
            o.Write(PngSignature);
            for (var i = 8; i + 12 <= bytes.Length;)
            {
                var len = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(i));
                if (len > bytes.Length - i - 12) return null;
                var type = Encoding.ASCII.GetString(bytes, i + 4, 4);
                if (type is not ("eXIf" or "tEXt" or "zTXt" or "iTXt" or "tIME")) o.Write(bytes, i, (int)len + 12);
                i += (int)len + 12;
                if (type == "IEND") return o.ToArray();
            }
            return null;
        }
        if (ext == ".webp" && Sniff(bytes) == ".webp")
        {
            o.Write(bytes, 0, 12);
            for (var i = 12; i < bytes.Length;)
            {
                if (i + 8 > bytes.Length) return null;
                var len = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i + 4));
                var whole = 8 + len + (len & 1);
                if (whole > bytes.Length - i) return null;
                var fourcc = Encoding.ASCII.GetString(bytes, i, 4);
                if (fourcc is not ("EXIF" or "XMP "))
                {
                    var at = (int)o.Position;
                    o.Write(bytes, i, (int)whole);
                    // The VP8X flags no longer announce EXIF (0x08) or XMP (0x04).
                    if (fourcc == "VP8X" && len > 0) { o.Position = at + 8; var flags = (byte)(bytes[i + 8] & ~0x0C); o.WriteByte(flags); o.Position = o.Length; }
                }
                i += (int)whole;
            }
            var result = o.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4), (uint)(result.Length - 8));
            return result;
        }
        return null;
    }

    /// <summary>Width and height from the frame header; (0, 0) when unreadable.</summary>
    public static (int Width, int Height) Dimensions(byte[] b)
    {
        switch (Sniff(b))
        {
            case ".png":
                return b.Length >= 24 ? ((int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16)), (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20))) : (0, 0);
            case ".jpg":
                for (var i = 2; i + 9 < b.Length && b[i] == 0xFF;)
                {
                    var m = b[i + 1];
                    if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                    i += 2 + (b[i + 2] << 8 | b[i + 3]);
                }
                return (0, 0);
            case ".webp":
                for (var i = 12; i + 8 <= b.Length;)
                {
                    var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i + 4));
                    var d = i + 8;
                    if (At(b, i, "VP8X") && d + 10 <= b.Length) return (1 + (b[d + 4] | b[d + 5] << 8 | b[d + 6] << 16), 1 + (b[d + 7] | b[d + 8] << 8 | b[d + 9] << 16));
                    if (At(b, i, "VP8 ") && d + 10 <= b.Length) return (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(d + 6)) & 0x3FFF, BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(d + 8)) & 0x3FFF);
                    if (At(b, i, "VP8L") && d + 5 <= b.Length)
                    {
                        var bits = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(d + 1));
                        return ((int)(bits & 0x3FFF) + 1, (int)(bits >> 14 & 0x3FFF) + 1);
                    }
                    if (len < 0 || len > b.Length) break;
                    i = d + len + (len & 1);
                }
                return (0, 0);
        }
        return (0, 0);
    }
}
