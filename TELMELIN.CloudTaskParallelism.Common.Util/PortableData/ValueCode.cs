/*
 * Tag byte written before each portable value, numbered in order from Null at 0.
 */
using System;

namespace TELMELIN.CloudTaskParallelism.Common.Util.PortableData
{
    public enum ValueCode : byte
    {
        Null,
        ObjectValue,
        Bool,
        Byte,
        Char,
        Short,
        Int,
        Long,
        Float,
        Double,
        String,
    }
}
