/*
 * Round-trips values through the portable data format. A DataDescriptor lists the types and fields
 * that may be carried, DataExternalizer turns a value array into compressed bytes, and
 * DataInternalizer rebuilds the array from those bytes using the same descriptor. The first test
 * covers primitives, strings, a cyclic object graph with a shared array, a static field, and a
 * base class's private field. The second test feeds in bytes that were tampered with or built by
 * hand, plus an object whose type is not described, and expects each to be refused.
 */
using System;
using System.Linq;
using System.Reflection;
using TELMELIN.CloudTaskParallelism.Common.Util.Compression;
using TELMELIN.CloudTaskParallelism.Common.Util.Exceptions;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;
using Xunit;

namespace TELMELIN.CloudTaskParallelism.Tests
{
    /// <summary>
    /// Object graph node: Next allows cycles, Items carries elements of mixed runtime type, and
    /// Shared is a static field whose value travels only because the descriptor lists it.
    /// </summary>
    public class Node
    {
        public static long Shared;
        public int Number;
        public string Text;
        public Node Next;
        public object[] Items;
    }

    public class Holder
    {
        /// <summary>
        /// Private field declared on the base class, so the descriptor must fetch it from Holder
        /// with NonPublic and Instance flags.
        /// </summary>
        private Node _kept;

        public Node Kept
        {
            get { return _kept; }
            set { _kept = value; }
        }
    }

    /// <summary>
    /// Adds nothing, so serializing it checks that a field listed against Holder is found on a
    /// derived instance.
    /// </summary>
    public class SubHolder : Holder
    {
    }

    public class DataTranslationTests
    {
        /// <summary>
        /// Builds the descriptor shared by both tests; object[] and SubHolder are listed because
        /// they occur as runtime types, while Holder contributes only its private field.
        /// </summary>
        private static DataDescriptor _NodeDescriptor()
        {
            DataDescriptor descriptor = new DataDescriptor();
            descriptor.TypeList.Add(typeof(Node));
            descriptor.TypeList.Add(typeof(object[]));
            descriptor.TypeList.Add(typeof(SubHolder));
            // Shared is static, so listing it makes its value part of the data rather than per
            // object.
            foreach (string name in new[] { "Shared", "Number", "Text", "Next", "Items" })
                descriptor.FieldList.Add(typeof(Node).GetField(name));
            descriptor.FieldList.Add(typeof(Holder).GetField("_kept", BindingFlags.Instance | BindingFlags.NonPublic));
            return descriptor;
        }

        [Fact]
        public void ValuesObjectsStaticsAndCyclesComeBackWithTheirShape()
        {
            DataDescriptor descriptor = _NodeDescriptor();
            // Both nodes hold this same array, which lets the test check that shared references
            // stay shared; the null, char and float elements are boxed values inside an object
            // array.
            object[] items = new object[] { null, 'q', 2.5f };
            Node first = new Node { Number = 1, Text = "one", Items = items };
            Node second = new Node { Number = 2, Next = first, Items = items };
            // Closes the cycle first -> second -> first, so the externalizer cannot simply recurse
            // through fields without tracking objects it has already seen.
            first.Next = second;
            // Covers null, each primitive width at an extreme, and a string with a surrogate pair
            // that must survive encoding intact.
            object[] values = { null, true, (byte)200, 'x', (short)-3, int.MinValue, long.MaxValue, 1.5f, -2.25, "a\uD83D\uDE00b", first };
            Node.Shared = 42;

            byte[] portableData = new DataExternalizer(descriptor, values).PortableData;
            // Zeroed after externalizing, so a 42 seen later can only have come from the data.
            Node.Shared = 0;
            // With true, the assertions below show the static value both reported in StaticValues
            // and written back to Node.Shared.
            DataInternalizer internalizer = new DataInternalizer(descriptor, portableData, true);

            object[] result = internalizer.ValueArray;
            // The first ten values compare by equality; the eleventh is a graph checked by
            // identity and fields.
            Assert.Equal(values.Take(10), result.Take(10));
            Node firstCopy = (Node)result[10];
            Node secondCopy = firstCopy.Next;
            Assert.NotSame(first, firstCopy);
            Assert.Equal(new object[] { 1, "one", 2, null }, new object[] { firstCopy.Number, firstCopy.Text, secondCopy.Number, secondCopy.Text });
            Assert.Same(firstCopy, secondCopy.Next);
            Assert.Same(firstCopy.Items, secondCopy.Items);
            Assert.Equal(items, firstCopy.Items);
            // Three equals the two nodes plus the one array they share.
            Assert.Equal(3, internalizer.ObjectList.Count);
            Assert.Equal(42L, internalizer.StaticValues[typeof(Node).GetField("Shared")]);
            Assert.Equal(42L, Node.Shared);

            // A private field of a base class, and an object held where object is declared.
            SubHolder holder = new SubHolder { Kept = new Node { Items = new object[] { "held", new Node { Number = 6 } } } };
            portableData = new DataExternalizer(descriptor, new object[] { holder }).PortableData;
            object[] held = ((SubHolder)new DataInternalizer(descriptor, portableData, false).ValueArray[0]).Kept.Items;
            Assert.Equal(new object[] { "held", 6 }, new[] { held[0], ((Node)held[1]).Number });
        }

        [Fact]
        public void MalformedDataIsRefused()
        {
            DataDescriptor descriptor = _NodeDescriptor();
            // Uncompressed bytes of a valid one-value encoding; one zero byte is appended and the
            // result recompressed, giving data that is valid except for trailing bytes.
            byte[] plain = ByteArrayCompression.Decompress(new DataExternalizer(descriptor, new object[] { 7 }).PortableData);
            byte[] trailing = ByteArrayCompression.Compress(plain.Concat(new byte[] { 0 }).ToArray());

            // Hand-built stream of four Int32s, then an ObjectValue code with reference 5, which
            // the expected message shows lies outside the objects the stream defines.
            ByteSequenceWriter writer = new ByteSequenceWriter();
            writer.WriteInt32(0);
            writer.WriteInt32(0);
            writer.WriteInt32(0);
            writer.WriteInt32(1);
            writer.WriteByte((byte)ValueCode.ObjectValue);
            writer.WriteInt32(5);
            byte[] outOfRange = ByteArrayCompression.Compress(writer.ToArray());

            Assert.Equal("Invalid format. Not end of code", Assert.Throws<Exception>(() => new DataInternalizer(descriptor, trailing, false)).Message);
            Assert.Equal("Invalid format. Reference out of range", Assert.Throws<Exception>(() => new DataInternalizer(descriptor, outOfRange, false)).Message);
            // Counter is not among the descriptor's types, and the externalizer refuses it with
            // NonDistributableException instead of writing it.
            Assert.Throws<NonDistributableException>(() => new DataExternalizer(descriptor, new object[] { new Counter() }));
        }
    }
}
