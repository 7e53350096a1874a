/*
 * Checks the translation round trip without the service: a method becomes portable code and data,
 * is rebuilt by CodeInternalizer and DataInternalizer, and is invoked, and must give what the
 * original gives. Other tests check that instruction operands keep their encoded sizes through
 * reading, writing and emitting. They also check that CodeExternalizer refuses structs and
 * interfaces, and that corrupted portable code fails only with NonDistributableException.
 * Calculator.Run touches many features at once: a switch, recursion, a string literal, an array, a
 * field of another class and a 64-bit constant.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TELMELIN.CloudTaskParallelism.Common.Util.Exceptions;
using TELMELIN.CloudTaskParallelism.Common.Util.Msil;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableCode;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using Xunit;

namespace TELMELIN.CloudTaskParallelism.Tests
{
    public class Accumulator
    {
        public long Total;
        public string Last;
    }

    public class Calculator
    {
        public int Offset;

        /// <summary>
        /// With Offset 3 and count 9 the values are 4, 8, -2, 0, 27, 8, -6, 0, 40323, summing to
        /// 40362; Last is set at i = 3, so 5000000000 is added, giving 5000040362.
        /// </summary>
        public long Run(int count)
        {
            Accumulator accumulator = new Accumulator();
            int[] values = new int[count];

            for (int i = 0; i < count; i++)
            {
                switch (i % 4)
                {
                    case 0:
                        values[i] = Factorial(i) + Offset;
                        break;
                    case 1:
                        values[i] = "portable".Length;
                        break;
                    case 2:
                        values[i] = -i;
                        break;
                    default:
                        accumulator.Last = "three";
                        break;
                }
                // In the default case values[i] stays 0 from the array's creation, so it adds
                // nothing.
                accumulator.Total += values[i];
            }

            if (accumulator.Last == "three")
                accumulator.Total += 5000000000L;

            return accumulator.Total;
        }

        public static int Factorial(int n)
        {
            // Factorial(0) and Factorial(1) are both 1; Factorial(8) is 40320.
            return n <= 1 ? 1 : n * Factorial(n - 1);
        }

        public int UsesStruct()
        {
            return new Pair { First = 1 }.First;
        }

        public int UsesInterface(IShape shape)
        {
            return shape.Area();
        }
    }

    public class CodeTranslationTests
    {
        [Fact]
        public void RebuiltMethodComputesWhatTheOriginalComputes()
        {
            Calculator calculator = new Calculator { Offset = 3 };
            CodeExternalizer externalizer = new CodeExternalizer(typeof(Calculator).GetMethod("Run"));
            // The instance and the argument 9 become portable data, indexed by the externalizer's
            // descriptor.
            byte[] portableData = new DataExternalizer(externalizer.DataDescriptor, new object[] { calculator, 9 }).PortableData;

            CodeInternalizer internalizer = new CodeInternalizer(externalizer.PortableCode);
            object[] values = new DataInternalizer(internalizer.DataDescriptor, portableData, true).ValueArray;
            // values[0] is the rebuilt Calculator and values[1] the count, so the rebuilt Run is
            // invoked on the rebuilt instance.
            object result = internalizer.TaskMethod.Invoke(values[0], new[] { values[1] });

            Assert.Equal(calculator.Run(9), result);
            // Equal counts show that the indexes of the two descriptors can line up.
            Assert.Equal(externalizer.DataDescriptor.TypeList.Count, internalizer.DataDescriptor.TypeList.Count);
            Assert.Equal(externalizer.DataDescriptor.MethodList.Count, internalizer.DataDescriptor.MethodList.Count);
        }

        [Fact]
        public void LocalIndexesAndTokensAreReadWrittenAndEmittedAtTheirSize()
        {
            // ldloc.s 200, ldloc 300, ldtoken 0x02000001, ret
            byte[] code = { 0x11, 0xC8, 0xFE, 0x0C, 0x2C, 0x01, 0xD0, 0x01, 0x00, 0x00, 0x02, 0x2A };
            MsilByteCodeReader reader = new MsilByteCodeReader(code);
            MsilByteCodeWriter writer = new MsilByteCodeWriter();
            MsilByteCodeGenerator generator = new MsilByteCodeGenerator();
            List<object> operands = new List<object>();

            while (reader.HasMore())
            {
                OpCode opCode;
                object operand;
                reader.Read(out opCode, out operand);
                operands.Add(operand);
                writer.Write(opCode, operand);
                generator.NewInstruction(opCode, operand);
            }
            // The DynamicMethod is never invoked; its generator only measures how many bytes the
            // emitted instructions take.
            ILGenerator ilGenerator = new DynamicMethod("Sized", typeof(void), Type.EmptyTypes).GetILGenerator();
            generator.EmitCode(ilGenerator);

            // Each operand keeps its encoded width: a byte for ldloc.s, a ushort for ldloc, an int
            // for the token, and null for ret.
            Assert.Equal(new object[] { (byte)200, (ushort)300, 0x02000001, null }, operands);
            Assert.Equal(code, writer.GetByteArray());
            // An ILOffset equal to the input length means every instruction was emitted at its
            // original size.
            Assert.Equal(code.Length, ilGenerator.ILOffset);
        }

        [Theory]
        [InlineData("UsesStruct")]
        [InlineData("UsesInterface")]
        public void CodeThePortableFormCannotCarryIsRefused(string methodName)
        {
            MethodInfo method = typeof(Calculator).GetMethod(methodName);

            Assert.Throws<NonDistributableException>(() => new CodeExternalizer(method));
        }

        [Fact]
        public void CorruptedPortableCodeIsRefused()
        {
            byte[] portableCode = new CodeExternalizer(typeof(Calculator).GetMethod("Run")).PortableCode;
            // Cuts a valid portable code in half.
            Array.Resize(ref portableCode, portableCode.Length / 2);

            Assert.Throws<NonDistributableException>(() => new CodeInternalizer(portableCode));
            // Both inputs must end as NonDistributableException, not as whatever the decompression
            // or the reading threw.
            Assert.Throws<NonDistributableException>(() => new CodeInternalizer(new byte[] { 1, 2, 3 }));
        }
    }
}
