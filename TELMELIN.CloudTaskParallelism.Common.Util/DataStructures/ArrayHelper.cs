/*
 * Prepends one element to a copy of an array, or splits the first element off a copy. For example,
 * Concatenate(1, [2, 3]) gives [1, 2, 3], and SplitFirst undoes it.
 */
namespace TELMELIN.CloudTaskParallelism.Common.Util.DataStructures
{
    public static class ArrayHelper
    {
        public static T[] Concatenate<T>(T first, T[] rest)
        {
            T[] result = new T[1 + rest.Length];
            result[0] = first;

            for (int i = 0; i < rest.Length; i++)
            {
                result[1 + i] = rest[i];
            }
            return result;
        }

        public static void SplitFirst<T>(this T[] input, out T first, out T[] rest)
        {
            // Empty input fails here, because an array of length -1 can't be created; one element
            // yields an empty rest.
            rest = new T[input.Length - 1];
            first = input[0];

            for (int i = 0; i < input.Length - 1; i++)
            {
                rest[i] = input[1 + i];
            }
        }
    }
}
