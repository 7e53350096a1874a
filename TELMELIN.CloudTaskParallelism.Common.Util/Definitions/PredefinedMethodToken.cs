/*
 * Negative int tokens for a fixed set of built-in console, string, object and math methods; zero
 * means undefined.
 */
namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    public enum PredefinedMethodToken : int
    {
        Undefined = 0,
        ConsoleWriteLineString = -1,
        ConsoleWriteLineInt = -2,        
        StringLength = -3,
        StringOpEquality = -4,
        StringOpInequality = -5,
        StringGetChars = -6,
        ObjectDefaultConstructor = -7,
        MathSqrtInt = -8,
    }
}
