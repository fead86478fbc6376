/*
 * Identifies a game-asset container from one open file handle and reports its container format,
 * format version and, where present, engine version. It reads only small, bounds-checked slices of
 * the file. Analyze picks one of three parsers from the request's AnalysisKind string. Each parser
 * checks fixed header or footer fields against the file's reported length and ends in Success or
 * Fail with a reason code. Every read goes through ReadAt, which throws on bad bounds or early end
 * of file, or through ReadExact, which returns false on a short read instead.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using EVVETEC.Shared.Models;

internal static class BoundedEngineMetadata
{
    internal static AnalyzerWorkerResponse Analyze(AnalyzerWorkerRequest request)
    {
        // Exactly one file is required; zero or several files both give MalformedInput before any
        // handle is touched.
        if (request.Files.Count is not 1)
            return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "ANALYZER_INPUT_COUNT", [], request);
        // Passing false for ownsHandle means disposing this wrapper leaves the underlying OS
        // handle open, so the caller keeps ownership of it.
        using var handle = new SafeFileHandle((nint)request.Files[0].Handle, false);
        var length = request.Files[0].Length;
        // An unrecognised kind string gives Unknown rather than MalformedInput. ReadAt's
        // EndOfStreamException is an IOException and out-of-range spans raise ArgumentException
        // subclasses, so both are caught below; other exception types still propagate.
        try { return request.AnalysisKind switch { "unity-header-v1" => AnalyzeUnity(request, handle, length), "unreal-pak-v1" => AnalyzeUnreal(request, handle, length), "godot-pck-v1" => AnalyzeGodot(request, handle, length), _ => Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "ANALYZER_KIND_UNKNOWN", [], request) }; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException) { return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "ANALYZER_HEADER_INVALID", [], request); }
    }

    /// <summary>
    /// Finds the pack either at offset 0 or appended to an executable that starts with "MZ". The
    /// appended form is located through a 12-byte trailer: an 8-byte little-endian pack size
    /// followed by the magic. On success start and packLength describe the pack's byte range.
    /// </summary>
    internal static bool TryLocateGodotPack(SafeFileHandle handle, long length, out long start, out long packLength)
    {
        start = 0;
        packLength = length;
        var prefix = new byte[4];
        // A file shorter than four bytes, or one that cannot be read, is simply not a pack; no
        // exception is raised.
        if (length < 4 || !ReadExact(handle, prefix, 0, prefix.Length)) return false;
        if (prefix.AsSpan().SequenceEqual("GDPC"u8)) return true;
        if (!prefix.AsSpan(0, 2).SequenceEqual("MZ"u8) || length < 76) return false;
        var trailer = new byte[12];
        if (!ReadExact(handle, trailer, length - trailer.Length, trailer.Length) || !trailer.AsSpan(8).SequenceEqual("GDPC"u8)) return false;
        var size = BinaryPrimitives.ReadUInt64LittleEndian(trailer);
        // The bounds keep the pack at least 32 bytes long and at least 64 bytes from the file
        // start. Example: length 10,000 and size 1,000 give start 10,000 − 12 − 1,000 = 8,988.
        if (size < 32 || size > (ulong)(length - 12 - 64)) return false;
        packLength = (long)size;
        start = length - 12 - packLength;
        // The trailer alone is not enough; the magic must also appear at the computed start.
        return ReadExact(handle, prefix, start, prefix.Length) && prefix.AsSpan().SequenceEqual("GDPC"u8);
    }

    private static uint Big32(byte[] bytes, ref int offset) { var value = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4)); offset += 4; return value; }
    private static ulong Big64(byte[] bytes, ref int offset) { var value = BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(offset, 8)); offset += 8; return value; }
    /// <summary>
    /// Reads a NUL-terminated printable-ASCII string of at most 80 characters and moves offset past
    /// the terminator. A missing terminator inside the buffer, a longer string or any control or
    /// high byte throws InvalidDataException.
    /// </summary>
    private static string AsciiZero(byte[] bytes, ref int offset)
    {
        var start = offset;
        while (offset < bytes.Length && offset - start <= 80 && bytes[offset] != 0)
        {
            if (bytes[offset] is < 32 or > 126) throw new InvalidDataException();
            offset++;
        }
        if (offset >= bytes.Length || offset - start > 80) throw new InvalidDataException();
        var value = Encoding.ASCII.GetString(bytes, start, offset - start);
        offset++;
        return value;
    }
    /// <summary>
    /// Accepts strings like "2021.3.5f1", optionally followed by a "c" suffix with digits; each
    /// numeric part has a bounded digit count.
    /// </summary>
    private static bool UnityVersion(string value) => Regex.IsMatch(value, "^[0-9]{1,4}\\.[0-9]{1,3}\\.[0-9]{1,4}[abfp][0-9]{1,4}(?:c[0-9]{1,4})?$", RegexOptions.CultureInvariant);

    private static AnalyzerWorkerResponse AnalyzeUnity(AnalyzerWorkerRequest request, SafeFileHandle handle, long length)
    {
        // At most 256 bytes are read; a zero-length file gives an empty header, which falls
        // through to the length check below.
        var header = ReadAt(handle, length, 0, (int)Math.Min(length, 256));
        if (header.AsSpan().StartsWith("UnityFS\0"u8))
        {
            var offset = 8;
            var format = Big32(header, ref offset);
            if (format is < 6 or > 8) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNITY_BUNDLE_FORMAT_UNSUPPORTED", [], request);
            // The first string is read only to advance the offset; its value is not checked.
            AsciiZero(header, ref offset);
            var version = AsciiZero(header, ref offset);
            var fileSize = Big64(header, ref offset);
            var compressed = Big32(header, ref offset);
            var uncompressed = Big32(header, ref offset);
            var flags = Big32(header, ref offset);
            // The recorded file size must equal the real length exactly, so truncated or padded
            // files are rejected.
            if ((long)fileSize != length || compressed == 0 || uncompressed == 0 || !UnityVersion(version)) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNITY_BUNDLE_HEADER_INVALID", [], request);
            // The low six flag bits above 3 and an uncompressed block size over 64 MiB are
            // reported as unsupported, not malformed.
            if (uncompressed > 64 * 1024 * 1024 || (flags & 63u) > 3) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNITY_BUNDLE_BLOCK_FORMAT_UNSUPPORTED", [], request);
            // Formats 7 and later align the offset up to 16 bytes. Example: offset 45 becomes (45
            // + 15) & ~15 = 48.
            var payload = format >= 7 ? (offset + 15) & ~15 : offset;
            // With flag bit 128 set, the checked position is the end of file minus the compressed
            // size. Otherwise it is the aligned header end, which must still leave room for the
            // compressed block.
            var payloadSize = (flags & 128u) != 0 ? length - compressed : payload;
            if (payloadSize < payload || payloadSize > length - compressed) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNITY_BUNDLE_OFFSET_INVALID", [], request);
            return Success(GameEngineKind.Unity, "UNITY_BUNDLE_HEADER", [new(AnalyzerFactKind.ContainerFormat, "UnityFS"), new(AnalyzerFactKind.FormatVersion, format.ToString()), new(AnalyzerFactKind.EngineVersion, version)], request);
        }
        if (header.Length < 20) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNITY_HEADER_UNKNOWN", [], request);
        var serializedFormat = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));
        if (serializedFormat is < 14 or > 22) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNITY_SERIALIZED_FORMAT_UNSUPPORTED", [], request);
        // Format 22 and later use a 48-byte fixed header with 64-bit fields at 20, 24 and 32.
        // Older formats use 32-bit fields at 0, 4 and 12 inside 20 bytes.
        var minimum = serializedFormat >= 22 ? 48 : 20;
        // The byte at offset 16 must be 0 or 1.
        if (header.Length < minimum || header[16] > 1) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNITY_SERIALIZED_HEADER_INVALID", [], request);
        var metadataSize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(serializedFormat >= 22 ? 20 : 0));
        var recordedSize = serializedFormat >= 22 ? BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
        var dataEnd = serializedFormat >= 22 ? BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(32)) : BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
        // Example for an older format: length 5,000, dataEnd 4,000 and metadataSize 300 pass
        // because 300 ≤ 4,000 − 20.
        if ((long)recordedSize != length || metadataSize < 8 || dataEnd < (ulong)minimum || dataEnd > (ulong)length || metadataSize > (ulong)((long)dataEnd - minimum)) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNITY_SERIALIZED_BOUNDS_INVALID", [], request);
        var position = minimum;
        var unityVersion = AsciiZero(header, ref position);
        // The version string plus its terminator must fit within the declared metadata size.
        if (!UnityVersion(unityVersion) || position - minimum > (long)metadataSize) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNITY_SERIALIZED_VERSION_INVALID", [], request);
        return Success(GameEngineKind.Unity, "UNITY_SERIALIZED_HEADER", [new(AnalyzerFactKind.ContainerFormat, "UnitySerializedFile"), new(AnalyzerFactKind.FormatVersion, serializedFormat.ToString()), new(AnalyzerFactKind.EngineVersion, unityVersion)], request);
    }

    private static AnalyzerWorkerResponse AnalyzeGodot(AnalyzerWorkerRequest request, SafeFileHandle handle, long length)
    {
        if (!TryLocateGodotPack(handle, length, out var offset, out var available)) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "GODOT_PCK_UNKNOWN", [], request);
        // Up to 100 bytes are read from the pack start. A pack shorter than 32 bytes is malformed.
        var header = ReadAt(handle, length, offset, (int)Math.Min(available, 100));
        if (header.Length < 32) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "GODOT_PCK_HEADER_INVALID", [], request);
        var format = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        if (format is not (2 or 3)) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "GODOT_PCK_FORMAT_UNSUPPORTED", [], request);
        var major = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        var minor = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        var patch = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
        var absolute = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(24));
        // Format 3, or flag bit 2, makes the file-data offset relative to the pack. It is then
        // only checked against the pack length; otherwise it must fall inside the pack's absolute
        // range.
        var higherRelativeFeatures = format is 3 || (flags & 0x00000002u) != 0;
        if (major is < 3 or > 4 || minor > 99 || patch > 999 || (flags & 0xfffffff8u) != 0 || (higherRelativeFeatures ? absolute > (ulong)available : absolute < (ulong)offset || absolute > (ulong)(offset + available)))
            return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "GODOT_PCK_FEATURE_UNSUPPORTED", [], request);
        // Format 2 needs the full 100-byte header and format 3 needs 40 bytes. The check comes
        // after the version fields are read from the first 32.
        if ((format is 2 && header.Length < 100) || (format is 3 && header.Length < 40)) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "GODOT_PCK_HEADER_INVALID", [], request);
        var directory = format is 3 ? BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(32)) : 96UL;
        // The directory offset must leave four bytes for the entry count and must not point back
        // into the header.
        if (directory > (ulong)(available - 4) || directory < (ulong)(format is 3 ? 40 : 96)) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "GODOT_PCK_DIRECTORY_INVALID", [], request);
        var count = BinaryPrimitives.ReadUInt32LittleEndian(ReadAt(handle, length, offset + (long)directory, 4));
        if (count > 1_000_000) return Fail(AnalyzerResponseStatus.ResourceLimit, GameEngineKind.Unknown, "GODOT_PCK_DIRECTORY_LIMIT", [], request);
        // Each entry is assumed to take at least 40 bytes. Example: available 1,000 and directory
        // 96 allow at most (1,000 − 96 − 4) / 40 = 22 entries.
        if ((ulong)count * 40 > (ulong)(available - (long)directory - 4)) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "GODOT_PCK_DIRECTORY_INVALID", [], request);
        var structure = offset == 0 ? "GodotPck" : "GodotEmbeddedPck";
        // Flag bit 1 appends "EncryptedDirectory" to the container format; the entry count is
        // still reported.
        return Success(GameEngineKind.Godot, offset == 0 ? "GODOT_PCK_HEADER" : "GODOT_EMBEDDED_PCK_HEADER", [new(AnalyzerFactKind.ContainerFormat, structure + ((flags & 0x00000001u) is 0 ? "" : "EncryptedDirectory")), new(AnalyzerFactKind.FormatVersion, format.ToString()), new(AnalyzerFactKind.EngineVersion, $"{major}.{minor}.{patch}"), new(AnalyzerFactKind.EntryCount, count.ToString())], request);
    }

    private static AnalyzerWorkerResponse AnalyzeUnreal(AnalyzerWorkerRequest request, SafeFileHandle handle, long length)
    {
        // The 44-byte footer holds a 4-byte magic, a 4-byte version, an 8-byte index offset, an
        // 8-byte index size and a 20-byte hash.
        if (length < 44) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNREAL_PAK_UNKNOWN", [], request);
        var footer = ReadAt(handle, length, length - 44, 44);
        if (BinaryPrimitives.ReadUInt32LittleEndian(footer) != 0x5a6f12e1u) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNREAL_PAK_FOOTER_UNSUPPORTED", [], request);
        var version = BinaryPrimitives.ReadUInt32LittleEndian(footer.AsSpan(4));
        if (version is < 1 or > 3) return Fail(AnalyzerResponseStatus.Unknown, GameEngineKind.Unknown, "UNREAL_PAK_FORMAT_UNSUPPORTED", [], request);
        var indexOffset = BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(8));
        var indexSize = BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(16));
        // The index must lie entirely before the footer; subtraction order avoids overflow when
        // indexOffset is large.
        if (indexOffset > (ulong)(length - 44) || indexSize > (ulong)(length - 44 - (long)indexOffset)) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNREAL_PAK_INDEX_INVALID", [], request);
        // This cap matches ReadAt's 256 KiB limit, so oversized indexes report ResourceLimit
        // instead of throwing.
        if (indexSize > 256 * 1024) return Fail(AnalyzerResponseStatus.ResourceLimit, GameEngineKind.Unknown, "UNREAL_PAK_INDEX_LIMIT", [], request);
        // The SHA-1 of the index bytes must equal the footer's stored hash at bytes 24–43.
        var hash = System.Security.Cryptography.SHA1.HashData(ReadAt(handle, length, (long)indexOffset, (int)indexSize));
        if (!hash.AsSpan().SequenceEqual(footer.AsSpan(24, 20))) return Fail(AnalyzerResponseStatus.MalformedInput, GameEngineKind.Unknown, "UNREAL_PAK_INDEX_CORRUPT", [], request);
        return Success(GameEngineKind.Unreal, "UNREAL_PAK_LEGACY_INDEX", [new(AnalyzerFactKind.ContainerFormat, "UnrealPak"), new(AnalyzerFactKind.FormatVersion, version.ToString())], request);
    }

    /// <summary>
    /// Rejects negative sizes, reads over 256 KiB and ranges extending past the given length. It
    /// then loops because RandomAccess.Read may return fewer bytes than requested.
    /// </summary>
    private static byte[] ReadAt(SafeFileHandle handle, long length, long offset, int bytes)
    {
        if (bytes < 0 || bytes > 256 * 1024 || offset < 0 || offset > length - bytes) throw new InvalidDataException();
        var buffer = new byte[bytes];
        var read = 0;
        while (read < bytes)
        {
            var value = RandomAccess.Read(handle, buffer.AsSpan(read), offset + read);
            // A zero-byte read means the file is shorter than the reported length.
            // EndOfStreamException is then mapped to MalformedInput by Analyze.
            if (value is 0) throw new EndOfStreamException();
            read += value;
        }
        return buffer;
    }
    private static AnalyzerWorkerResponse Success(GameEngineKind engine, string reason, AnalyzerWorkerFact[] facts, AnalyzerWorkerRequest request) => new(1, request.RequestId, AnalyzerResponseStatus.Complete, engine, facts, reason);
    /// <summary>
    /// Fail builds the same response shape as Success, differing only in the caller-chosen status.
    /// </summary>
    private static AnalyzerWorkerResponse Fail(AnalyzerResponseStatus status, GameEngineKind engine, string reason, AnalyzerWorkerFact[] facts, AnalyzerWorkerRequest request) => new(1, request.RequestId, status, engine, facts, reason);
    /// <summary>
    /// Unlike ReadAt, ReadExact checks no bounds and returns false on early end of file. This lets
    /// TryLocateGodotPack treat short files as "not a pack" rather than as an error.
    /// </summary>
    private static bool ReadExact(SafeFileHandle handle, Span<byte> target, long offset, int bytes)
    {
        while (target.Length > 0)
        {
            var read = RandomAccess.Read(handle, target, offset);
            if (read is 0) return false;
            target = target[read..];
            offset += read;
        }
        return true;
    }
}
