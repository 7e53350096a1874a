/*
 * Byte codes for the kind of method: instance, static or constructor.
 */
namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    public enum MethodFlag : byte
    {
        InstanceMethod = 0,
        StaticMethod = 1,
        Constructor = 2,
    }
}
