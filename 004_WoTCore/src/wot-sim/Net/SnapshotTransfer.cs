namespace WarOfTimes.Net;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using WarOfTimes.Sim;

/// <summary>
/// How a joiner gets the host's snapshot when the world has been played rather than
/// generated from a seed: compressed, because a late game can be megabytes, and the protocol
/// must know the hash before it settles for any of it. The raw bytes must hash to the
/// host's: the format is versioned, so the hash is what says the two data files are
/// actually the same.
/// </summary>
public static class SnapshotTransfer
{
    public const int ChunkBytes = 48 * 1024;
    /// <summary>The most a joiner will hold on to: a compression bomb in a lobby's pocket must not be able to ask for more.</summary>
    public const int MaxSnapshotBytes = 64 << 20;
    /// <summary>Enough for the size limit at <see cref="ChunkBytes"/> a chunk; <see cref="Split"/> makes them bigger rather than exceed this.</summary>
    public const int MaxChunks = MaxSnapshotBytes / ChunkBytes;

    public static byte[] Compress(byte[] raw)
    {
        using var output = new MemoryStream(raw.Length / 4 + 64);
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(raw, 0, raw.Length);
        return output.ToArray();
    }

    /// <summary>
    /// <paramref name="rawLength"/> and <paramref name="rawHash"/> are the host's own claims:
    /// the length bounds what this allocates, and the hash is the only thing which says these
    /// bytes are the host's data and not something compatible with it.
    /// </summary>
    public static byte[] Decompress(byte[] packed, int rawLength, ulong rawHash)
    {
        if (rawLength < 0 || rawLength > MaxSnapshotBytes) throw new FormatException("snapshot size out of range");
        var raw = new byte[rawLength];
        try
        {
            using var input = new MemoryStream(packed);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            int at = 0;
            while (at < rawLength)
            {
                int read = deflate.Read(raw, at, rawLength - at);
                if (read <= 0) break;
                at += read;
            }
            if (at != rawLength || deflate.ReadByte() >= 0) throw new FormatException("snapshot has the wrong length");
        }
        catch (InvalidDataException e)
        {
            throw new FormatException("snapshot data is damaged: " + e.Message);
        }
        if (Sim.Snapshot.HashBytes(raw) != rawHash)
            throw new FormatException("snapshot hash differs from the host's");
        return raw;
    }

    /// <summary>
    /// The chunk size is a <em>floor</em>: the count is capped at
    /// <see cref="MaxChunks"/>, because the receiver refuses any more, so a bigger
    /// snapshot is met with bigger chunks rather than with a snapshot that cannot join.
    /// </summary>
    public static List<byte[]> Split(byte[] packed) => Split(packed, ChunkBytes);
    public static List<byte[]> Split(byte[] packed, int chunkBytes)
    {
        chunkBytes = Math.Max(Math.Max(1, chunkBytes), (packed.Length + MaxChunks - 1) / MaxChunks);
        var chunks = new List<byte[]>();
        for (int at = 0; at < packed.Length || chunks.Count == 0; at += chunkBytes)
        {
            int n = Math.Min(chunkBytes, packed.Length - at);
            var chunk = new byte[n];
            Array.Copy(packed, at, chunk, 0, n);
            chunks.Add(chunk);
        }
        return chunks;
    }

    public static byte[] Join(byte[][] chunks)
    {
        int total = 0;
        foreach (var c in chunks) total += c.Length;
        var packed = new byte[total];
        int at = 0;
        foreach (var c in chunks)
        {
            Array.Copy(c, 0, packed, at, c.Length);
            at += c.Length;
        }
        return packed;
    }
}
