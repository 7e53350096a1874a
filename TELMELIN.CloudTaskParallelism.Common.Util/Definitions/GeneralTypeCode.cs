/*
 * Byte codes telling a class type apart from an array type.
 */
namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    public enum GeneralTypeCode : byte
    {
        ClassType = 0,
        ArrayType = 1,
    }
}
