using System;
using System.IO;

namespace TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter
{
    /// <summary>
    /// Writes fixed-width little-endian numbers; a char as its 16-bit value, and a string as its
    /// length followed by its chars, so that any string comes back unchanged.
    /// Inverse of <seealso cref="ByteSequenceReader" />.
    /// </summary>
    public sealed class ByteSequenceWriter : IDisposable
    {
        private MemoryStream _stream = new MemoryStream();
        private BinaryWriter _writer;

        public ByteSequenceWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        public void Dispose()
        {
            _writer.Dispose();
        }

        public void WriteByte(byte value)
        {
            _writer.Write(value);
        }

        /// <summary>
        /// Writes a byte-based code, such as a BoolCode, as its byte.
        /// </summary>
        public void WriteByte(Enum value)
        {
            _writer.Write(Convert.ToByte(value));
        }

        public void WriteSByte(sbyte value)
        {
            _writer.Write(value);
        }

        public void WriteInt16(short value)
        {
            _writer.Write(value);
        }

        public void WriteUInt16(ushort value)
        {
            _writer.Write(value);
        }

        public void WriteInt32(int value)
        {
            _writer.Write(value);
        }

        public void WriteUInt32(uint value)
        {
            _writer.Write(value);
        }

        public void WriteInt64(long value)
        {
            _writer.Write(value);
        }

        public void WriteFloat(float value)
        {
            _writer.Write(value);
        }

        public void WriteDouble(double value)
        {
            _writer.Write(value);
        }

        public void WriteChar(char value)
        {
            _writer.Write((ushort)value);
        }

        public void WriteString(string value)
        {
            _writer.Write(value.Length);
            foreach (char c in value)
            {
                WriteChar(c);
            }
        }

        /// <summary>
        /// Writes the bytes alone; the caller writes the length first.
        /// </summary>
        public void WriteByteArray(byte[] value)
        {
            _writer.Write(value);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }
}
