/*
 * Negative tokens for primitive types, string and object, kept apart from type-list indexes, which
 * are never negative.
 */
using System;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    // Negative Tokens for Predefined primitive Types
    public enum PredefinedTypeToken : int
    {
        Undefined = 0,
        Bool = -1,
        Byte = -2,
        Char = -3,
        Short = -4,
        Int = -5,
        Long = -6,
        Float = -7,
        Double = -8,
        String = -9,
        Object = -10,
    }
}
