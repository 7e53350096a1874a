/*
 * Reads fixed-width little-endian values in order through a BinaryReader over a read-only
 * MemoryStream, and rebuilds strings as a 32-bit length followed by that many 16-bit chars.
 */
using System.IO;
using System.Text;

namespace TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter
{
    /// <summary>
    /// Reads what <seealso cref="ByteSequenceWriter" /> wrote; reading past the end throws
    /// EndOfStreamException.
    /// </summary>
    public class ByteSequenceReader
    {
        private MemoryStream _stream;
        private BinaryReader _reader;

        public ByteSequenceReader(byte[] byteSequence)
        {
            _stream = new MemoryStream(byteSequence, false);
            _reader = new BinaryReader(_stream);
        }

        public bool EndOfCode
        {
            // Becomes true once every byte has been read; for an empty array it is true from the
            // start.
            get { return _stream.Position >= _stream.Length; }
        }

        public byte ReadByte()
        {
            return _reader.ReadByte();
        }

        public sbyte ReadSByte()
        {
            return _reader.ReadSByte();
        }

        public short ReadInt16()
        {
            return _reader.ReadInt16();
        }

        public ushort ReadUInt16()
        {
            return _reader.ReadUInt16();
        }

        public int ReadInt32()
        {
            return _reader.ReadInt32();
        }

        public uint ReadUInt32()
        {
            return _reader.ReadUInt32();
        }

        public long ReadInt64()
        {
            return _reader.ReadInt64();
        }

        public float ReadFloat()
        {
            return _reader.ReadSingle();
        }

        public double ReadDouble()
        {
            return _reader.ReadDouble();
        }

        public char ReadChar()
        {
            // One 16-bit code unit per char, so surrogate halves come back as written, without any
            // text decoding.
            return (char)_reader.ReadUInt16();
        }

        public string ReadString()
        {
            // A length of 0 gives the empty string; a negative length skips the loop and also
            // gives it.
            int length = _reader.ReadInt32();
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                builder.Append(ReadChar());
            }
            return builder.ToString();
        }

        public byte[] ReadByteArray(int length)
        {
            byte[] value = _reader.ReadBytes(length);
            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of
            // throwing, so a short read is turned into the same exception as other reads.
            if (value.Length != length)
            {
                throw new EndOfStreamException();
            }
            return value;
        }
    }
}
