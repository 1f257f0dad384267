using System;
using System.Collections.Generic;

namespace Lornenex;

public static class Framing
{
    public const int MaxNotes = 1800;

    /// <summary>
    /// Splits data into chunks of at most <paramref name="size"/> bytes (at least 20);
    /// the first byte of each chunk says whether another one follows.
    /// </summary>
    public static List<byte[]> Chunks(byte[] data, int size)
    {
        // One byte per chunk is the continuation flag; body never drops below 19, so a size under
        // 20 still gives 20-byte chunks. With size 20 and 45 bytes: chunks of 19, 19 and 7 data
        // bytes.
        int body = Math.Max(size - 1, 19);
        var chunks = new List<byte[]>();
        int offset = 0;
        // do-while so empty data still yields one chunk holding just the flag 0.
        do
        {
            int end = Math.Min(offset + body, data.Length);
            var chunk = new byte[end - offset + 1];
            // 1 means another chunk follows; 0 marks the last one.
            chunk[0] = (byte)(end < data.Length ? 1 : 0);
            Array.Copy(data, offset, chunk, 1, end - offset);
            chunks.Add(chunk);
            offset = end;
        }
        while (offset < data.Length);
        return chunks;
    }
}
