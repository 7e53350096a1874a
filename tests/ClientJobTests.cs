/*
 * Runs the public client API against one service shared by the "Service" collection. It checks
 * that parallel loops and explicit tasks return results in order, and that side effects come back
 * onto the caller's arrays, objects and static fields. It also checks that two conflicting writes
 * end with one task faulted, and that code the portable form cannot carry is refused at Start,
 * leaving the task Created. The small types below are the data the task code touches; Pair is a
 * struct and IShape an interface, both used to provoke refusals.
 */
using System;
using System.Collections.Generic;
using TELMELIN.CloudTaskParallelism.Client.Runtime;
using TELMELIN.CloudTaskParallelism.Common.Util.Exceptions;
using Xunit;

namespace TELMELIN.CloudTaskParallelism.Tests
{
    public class Counter
    {
        public int Value;
        public string Name;
    }

    public static class Totals
    {
        /// <summary>
        /// Static, so the side-effect test expects task writes to it to show up in this process's
        /// field.
        /// </summary>
        public static int Total;
    }

    public struct Pair
    {
        public int First;
        public int Second;
    }

    public interface IShape
    {
        int Area();
    }

    /// <summary>
    /// The client jobs, through the public surface against the running service.
    /// </summary>
    [Collection("Service")]
    public class ClientJobTests
    {
        private ServiceFixture _service;

        /// <summary>
        /// xUnit passes the collection's shared fixture, so every test here talks to the same
        /// running service.
        /// </summary>
        public ClientJobTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void ParallelLoopsGiveEveryResultInOrder()
        {
            Distribution distribution = new Distribution(_service.ServiceUri, _service.Token);
            List<string> seen = new List<string>();

            distribution.ParallelFor(3, 7, i => i * i, (i, result) => seen.Add(i + "=" + result));
            // Bounds beyond Int32 exercise the long loop; e.g. 5000000002 % 1000 = 2.
            distribution.ParallelFor(5000000000L, 5000000003L, i => i % 1000, (i, result) => seen.Add(i + "=" + result));
            distribution.ParallelForEach(new[] { "a", "bcd", "ef" }, s => s.Length, (s, result) => seen.Add(s + "=" + result));

            // Each loop's results come in index order, and a loop's results all come before the
            // next loop starts.
            Assert.Equal(new[] { "3=9", "4=16", "5=25", "6=36", "5000000000=0", "5000000001=1", "5000000002=2", "a=1", "bcd=3", "ef=2" }, seen);
        }

        [Fact]
        public void SideEffectsLandOnTheCallersObjects()
        {
            Distribution distribution = new Distribution(_service.ServiceUri, _service.Token);
            int[] squares = new int[5];
            Counter[] counters = { new Counter { Value = 1, Name = "before" }, new Counter { Value = 2, Name = "before" } };
            Counter found = new Counter { Value = -1 };
            int[] hay = { 4, 8, 15, 16, 23, 42 };
            Totals.Total = 0;

            distribution.ParallelFor(0, 5, i => { squares[i] = i * i; });
            distribution.ParallelForEach(counters, c => { c.Value = c.Value * 10; c.Name = "after"; });
            // Every task writes the same 12, which the test expects to be accepted rather than
            // treated as a conflict.
            distribution.ParallelFor(0, 3, i => { Totals.Total = 12; });
            int totalWhenAllWrite = Totals.Total;
            // Only task 2 writes, so 77 is expected.
            distribution.ParallelFor(0, 4, i => { if (i == 2) Totals.Total = 77; });
            // hay[2] is 15, so found.Value should become 2.
            distribution.ParallelFor(0, 6, i => { if (hay[i] == 15) found.Value = i; });

            Assert.Equal(new[] { 0, 1, 4, 9, 16 }, squares);
            Assert.Equal(new object[] { 10, "after", 20, "after" }, new object[] { counters[0].Value, counters[0].Name, counters[1].Value, counters[1].Name });
            Assert.Equal(new[] { 12, 77, 2 }, new[] { totalWhenAllWrite, Totals.Total, found.Value });
        }

        [Fact]
        public void TwoTasksChangingOneElementOrFieldAreADataRace()
        {
            Distribution distribution = new Distribution(_service.ServiceUri, _service.Token);
            int[] shared = new int[1];
            Counter counter = new Counter();
            Action<int> writeElement = i => { shared[0] = i; };
            Action<int> writeField = i => { counter.Value = i; };

            foreach (Action<int> write in new[] { writeElement, writeField })
            {
                DistributedTask first = DistributedTask.New(write, 1);
                DistributedTask second = DistributedTask.New(write, 2);

                // Both tasks write the same element or field with different values, 1 and 2.
                distribution.Start(first, second);

                // The first write is expected to stand and the second task to fault, so after both
                // rounds both targets hold 1.
                Assert.Throws<Exception>(() => distribution.Await(first, second));
                Assert.Equal(DistributedTask.TaskStatus.Completed, first.Status);
                Assert.Equal(DistributedTask.TaskStatus.Faulted, second.Status);
            }
            Assert.Equal(new[] { 1, 1 }, new[] { shared[0], counter.Value });
        }

        [Fact]
        public void ExplicitTasksRunOnceAndOnlyWhenStarted()
        {
            Distribution distribution = new Distribution(_service.ServiceUri, _service.Token);
            DistributedTask<int> none = DistributedTask.New(() => 42);
            DistributedTask<int> one = DistributedTask.New((int x) => x + 1, 9);
            DistributedTask<int> two = DistributedTask.New((int x, int y) => x * y, 6, 7);

            // Waiting on a task that was never started throws.
            Assert.Throws<Exception>(() => none.Wait());

            distribution.Start(none, one, two);
            distribution.Await(none, one, two);

            Assert.Equal(DistributedTask.TaskStatus.Completed, two.Status);
            Assert.Equal(new[] { 42, 10, 42 }, new[] { none.Result, one.Result, two.Result });
            // A task that has already run cannot be started again.
            Assert.Throws<Exception>(() => distribution.Start(one));
        }

        [Fact]
        public void FaultsReachTheCaller()
        {
            Distribution distribution = new Distribution(_service.ServiceUri, _service.Token);
            // Dividing by the argument 0 throws on the service; Invoke rethrows it and the task
            // ends Faulted.
            DistributedTask<int> throwing = DistributedTask.New((int x) => 10 / x, 0);
            DistributedTask<int> usingStruct = DistributedTask.New(() => new Pair { First = 1, Second = 2 }.Second);
            DistributedTask<int> usingInterface = DistributedTask.New((IShape shape) => shape.Area(), null);

            Assert.Throws<Exception>(() => distribution.Invoke(throwing));
            Assert.Equal(DistributedTask.TaskStatus.Faulted, throwing.Status);

            // Both are refused at Start with NonDistributableException and stay Created, so
            // neither ran.
            Assert.Throws<NonDistributableException>(() => distribution.Start(usingStruct));
            Assert.Throws<NonDistributableException>(() => distribution.Start(usingInterface));
            Assert.Equal(DistributedTask.TaskStatus.Created, usingStruct.Status);
            Assert.Equal(DistributedTask.TaskStatus.Created, usingInterface.Status);
        }
    }
}
