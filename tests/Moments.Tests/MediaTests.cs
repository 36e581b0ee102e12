/*
 * Builds JPEG, PNG, WebP and MP4/MOV files byte by byte and checks MomentsImage and MomentsVideo
 * against them: type sniffing, capture time, dimensions, location stripping in place, and
 * rewriting without metadata. B flattens strings (as Latin-1 bytes), byte arrays and ints (one
 * byte each) into one array, and the other helpers build endian-specific integers, TIFF directory
 * entries and size-prefixed boxes on top of it. HostTests also uses Jpeg to put a file with a
 * location on disk.
 */
using System.Buffers.Binary;
using System.Text;
using NorreRo.Plugin.Moments;

namespace Moments.Tests;

/// <summary>Small picture and video files built in memory, the way a phone would send them.</summary>
public class MediaTests
{
    /// <summary>
    /// Each int becomes a single byte through an unchecked cast, so 480 &amp; 0xFF writes 224 and
    /// 480 &gt;&gt; 8 writes 1. Any other part type throws ArgumentException.
    /// </summary>
    static byte[] B(params object[] parts) => [.. parts.SelectMany(p => p switch { string s => Encoding.Latin1.GetBytes(s), byte[] b => b, int i => [(byte)i], _ => throw new ArgumentException() })];
    static byte[] U16(int v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); return b; }
    static byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
    static byte[] BE32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }
    /// <summary>
    /// A 12-byte TIFF directory entry in little-endian order, which matches the II byte-order mark
    /// of the header. The value field holds either the value itself or an offset from the TIFF
    /// start.
    /// </summary>
    static byte[] Entry(int tag, int type, uint count, uint value) => B(U16(tag), U16(type), U32(count), U32(value));

    /// <summary>
    /// The box size is big-endian and counts the 8-byte header, so Box("ftyp", "isom", U32(0))
    /// starts with size 16.
    /// </summary>
    public static byte[] Box(string type, params object[] body) { var b = B(body); return B(BE32((uint)b.Length + 8), type, b); }

    /// <summary>A JPEG whose EXIF block holds DateTimeOriginal and a GPS latitude, whose XMP packet holds a GPS latitude and longitude, and a 640×480 frame header.</summary>
    public static byte[] Jpeg()
    {
        // TIFF: header 8, IFD0 at 8 (2 entries, 30 bytes), Exif IFD at 38 (1 entry, 18), GPS IFD at 56 (2 entries, 30),
        // the date at 86 (20), the latitude at 106 (24).
        var tiff = B("II", U16(42), U32(8),
            U16(2), Entry(0x8769, 4, 1, 38), Entry(0x8825, 4, 1, 56), U32(0),
            U16(1), Entry(0x9003, 2, 20, 86), U32(0),
            U16(2), Entry(1, 2, 2, 'N'), Entry(2, 5, 3, 106), U32(0),
            "2024:06:01 14:05:09\0", U32(47), U32(1), U32(22), U32(1), U32(3000), U32(100));
        // The Exif prefix puts the TIFF start 12 bytes into the file: 2 for SOI, 2 for the APP1
        // marker, 2 for the length and 6 for the prefix. All TIFF offsets count from that point.
        var app1 = B("Exif\0\0", tiff);
        var xmp = B("http://ns.adobe.com/xap/1.0/\0", "<rdf:Description exif:GPSLatitude=\"47,22.2N\"><exif:GPSLongitude>8,32.4E</exif:GPSLongitude></rdf:Description>");
        // Segment lengths include their own two length bytes. The XMP length is written with a
        // high byte of 0, so that packet must stay below 254 bytes. The SOF0 frame stores the
        // height (480) before the width (640), which is why Dimensions answers (640, 480).
        return B(0xFF, 0xD8, 0xFF, 0xE1, (app1.Length + 2) >> 8, (app1.Length + 2) & 0xFF, app1, 0xFF, 0xE1, 0, xmp.Length + 2, xmp,
            0xFF, 0xC0, 0, 17, 8, 480 >> 8, 480 & 0xFF, 640 >> 8, 640 & 0xFF, 3, new byte[9], 0xFF, 0xD9);
    }

    /// <summary>
    /// Each chunk is a big-endian data length, the type, the data, and four zero bytes in the CRC
    /// slot.
    /// </summary>
    static byte[] PngChunk(string type, byte[] data) => B(BE32((uint)data.Length), type, data, U32(0));
    /// <summary>
    /// IHDR gives width 3 and height 2. Png(withText: false) is the same file without the tEXt
    /// chunk, which is the expected result of stripping.
    /// </summary>
    public static byte[] Png(bool withText = true) => B(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A },
        PngChunk("IHDR", B(BE32(3), BE32(2), 8, 2, 0, 0, 0)), withText ? PngChunk("tEXt", B("GPS\0", "47.3,8.5")) : [],
        PngChunk("IDAT", [1, 2, 3]), PngChunk("IEND", []));

    public static byte[] WebP()
    {
        // In VP8X, flag byte 0x08 marks an EXIF chunk, and the canvas width and height minus one
        // (99 and 49) are 24-bit little-endian, giving 100×50. The 5-byte EXIF chunk is followed
        // by one pad byte to reach an even length.
        var body = B("WEBP", "VP8X", U32(10), 0x08, 0, 0, 0, 99, 0, 0, 49, 0, 0, "EXIF", U32(5), "GPS!!", 0, "VP8L", U32(5), 0x2F, 0, 0, 0, 0, 0);
        // The RIFF size counts everything after its own 8-byte header.
        return B("RIFF", U32((uint)body.Length), body);
    }

    [Fact]
    public void A_jpeg_loses_its_location_in_place_and_keeps_its_time_and_size()
    {
        var jpeg = Jpeg();
        var before = jpeg.Length;
        Assert.Equal(".jpg", MomentsImage.Sniff(jpeg));
        Assert.Equal("2024-06-01T14:05:09", MomentsImage.TakenAt(jpeg));
        Assert.Equal((640, 480), MomentsImage.Dimensions(jpeg));
        // Stripping works in place on the same array, returns true when it changed something, and
        // must not change the length.
        Assert.True(MomentsImage.StripLocation(jpeg));
        Assert.Equal(before, jpeg.Length);
        // Offset 12 + 56 is the GPS directory inside the file, and its 30 bytes must no longer
        // hold the N reference.
        Assert.DoesNotContain((byte)'N', jpeg.Skip(12 + 56).Take(30));
        // The XMP values are blanked with spaces of the same length (8 and 7 characters), so no
        // offset in the file moves.
        Assert.Contains("exif:GPSLatitude=\"        \"><exif:GPSLongitude>       </", Encoding.Latin1.GetString(jpeg));
        // A second run finds nothing left and returns false.
        Assert.False(MomentsImage.StripLocation(jpeg));
        Assert.Equal("2024-06-01T14:05:09", MomentsImage.TakenAt(jpeg));
    }

    [Fact]
    public void A_png_and_a_webp_are_written_again_without_their_metadata()
    {
        // WithoutMetadata builds a new array, which must match the PNG made without the tEXt chunk
        // byte for byte.
        var png = MomentsImage.WithoutMetadata(Png(), ".png")!;
        Assert.Equal(Png(withText: false), png);
        Assert.Equal((3, 2), MomentsImage.Dimensions(png));

        var webp = MomentsImage.WithoutMetadata(WebP(), ".webp")!;
        Assert.Equal(".webp", MomentsImage.Sniff(webp));
        Assert.DoesNotContain("EXIF", Encoding.Latin1.GetString(webp));
        // Byte 20 is the VP8X flag byte (12 bytes of RIFF header plus 8 bytes of chunk header);
        // its EXIF bit must be cleared.
        Assert.Equal(0, webp[20] & 0x08);
        // The RIFF size is rewritten to fit the shorter file.
        Assert.Equal((uint)webp.Length - 8, BinaryPrimitives.ReadUInt32LittleEndian(webp.AsSpan(4)));
        Assert.Equal((100, 50), MomentsImage.Dimensions(webp));
    }

    [Fact]
    public void A_file_that_cannot_be_cleaned_is_refused()
    {
        // A PNG cut off after 40 bytes, and GIF bytes passed as .png, both give null rather than a
        // partial file.
        Assert.Null(MomentsImage.WithoutMetadata(Png()[..40], ".png"));
        Assert.Null(MomentsImage.WithoutMetadata(B("GIF89a", new byte[20]), ".png"));
        // Sniff returns an empty string for a type it does not know.
        Assert.Equal("", MomentsImage.Sniff(B("GIF89a", new byte[20])));
    }

    [Fact]
    public void An_mp4_and_a_mov_lose_their_location_boxes_and_location_keys()
    {
        var hdlr = Box("hdlr", U32(0), U32(0), "mdta", new byte[13]);
        // keys holds version and flags, an entry count of 2, then key 1 (make) and key 2
        // (location).
        var keys = Box("keys", U32(0), BE32(2), Box("mdta", "com.apple.quicktime.make"), Box("mdta", "com.apple.quicktime.location.ISO6709"));
        // Item boxes in ilst are typed with the 1-based key index, so item 2 is the location
        // value. It can only be found by resolving that index through keys.
        var ilst = Box("ilst", Box("\0\0\0\u0001", Box("data", BE32(1), U32(0), "Apple")), Box("\0\0\0\u0002", Box("data", BE32(1), U32(0), "+52.5200+013.4050/")));
        // A QuickTime meta as phones write it, then an ISO meta with its version and flags.
        foreach (var meta in new[] { Box("meta", hdlr, keys, ilst), Box("meta", U32(0), hdlr, keys, ilst) })
        {
            // The udta box carries two more location forms, ©xyz and loci, next to the meta box
            // under test.
            var mp4 = B(Box("ftyp", "isom", U32(0)), Box("moov", Box("udta", Box("\u00A9xyz", "+47.37+008.54"), Box("loci", U32(0), "+48.8566+002.3522/")), meta));
            // The offset and length arguments limit the scan to a range of the buffer; here the
            // range is the whole file.
            Assert.True(MomentsVideo.StripLocation(mp4, 0, mp4.Length));
            var text = Encoding.Latin1.GetString(mp4);
            Assert.DoesNotContain("\u00A9xyz", text);
            Assert.DoesNotContain("+47.37", text);
            Assert.DoesNotContain("+48.85", text);
            Assert.DoesNotContain("+52.52", text);
            Assert.Contains("Apple", text);
            Assert.False(MomentsVideo.StripLocation(mp4, 0, mp4.Length));
        }
    }
}
