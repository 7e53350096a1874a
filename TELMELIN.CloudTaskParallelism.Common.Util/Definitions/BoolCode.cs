/*
 * Byte codes for booleans in portable data; other bytes are rejected.
 */
namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    public enum BoolCode : byte
    {
        False = 0,
        True = 1,
    }
}
