/*
 * Compresses and decompresses whole byte arrays in memory with GZip. Decompress reverses Compress,
 * so Decompress(Compress(x)) gives back the bytes of x. Each call reads all of its input and
 * returns a new array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Compression
{
    public class ByteArrayCompression
    {
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream targetStream = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray so that its trailer is flushed
                // into targetStream; leaveOpen keeps targetStream usable after that.
                using (GZipStream zipStream = new GZipStream(targetStream, CompressionMode.Compress, true))
                {
                    zipStream.Write(data, 0, data.Length);
                }
                return targetStream.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            using (MemoryStream targetStream = new MemoryStream())
            {
                using (GZipStream zipStream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    zipStream.CopyTo(targetStream);
                }
                return targetStream.ToArray();
            }
        }
    }
}
