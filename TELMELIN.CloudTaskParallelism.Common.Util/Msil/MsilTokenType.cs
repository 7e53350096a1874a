/*
 * Kinds of token: none, string, type, method or field.
 */
using System;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    public enum MsilTokenType : int
    {
        None = 0,
        String = 1,
        Type = 2,
        Method = 3,
        Field = 4,
    }
}
