using System;
using TELMELIN.CloudTaskParallelism.Client.Runtime;

namespace TELMELIN.CloudTaskParallelism.Example
{
    /// <summary>
    /// Squares the numbers 0 to 9 on the service and prints each result:
    /// Example.exe &lt;service_uri&gt; &lt;authorization_token&gt;
    /// </summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            Distribution distribution = new Distribution(args[0], args[1]);

            distribution.ParallelFor(0, 10, i => i * i, (i, square) => Console.WriteLine("{0} * {0} = {1}", i, square));
        }
    }
}
