// Stands in for the Unity engine's job system, holding only what the server calls; jobs run on the thread pool.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    // Names a scheduled job by id; default (or a finished job) counts as complete.
    public struct JobHandle
    {
        private static readonly ConcurrentDictionary<long, Task> running = new ConcurrentDictionary<long, Task>();
        private static long lastId;

        internal long id;

        public void Complete()
        {
            if (id != 0 && running.TryGetValue(id, out Task task))
            {
                task.Wait();
            }
        }

        /// <summary>
        /// The body is empty because jobs here already start on the thread pool when they are
        /// scheduled. In Unity, this call flushes queued jobs to the worker threads.
        /// </summary>
        public static void ScheduleBatchedJobs()
        {
        }

        public static JobHandle CombineDependencies(NativeSlice<JobHandle> jobs)
        {
            var tasks = new List<Task>();
            for (int i = 0; i < jobs.Length; i++)
            {
                if (running.TryGetValue(jobs[i].id, out Task task))
                {
                    tasks.Add(task);
                }
            }
            return tasks.Count == 0 ? default : Track(Task.WhenAll(tasks));
        }

        internal static JobHandle Schedule(Action run, JobHandle dependsOn)
        {
            Action body = () =>
            {
                try
                {
                    JobsUtility.Run(run);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            };
            Task task = running.TryGetValue(dependsOn.id, out Task dep) ? dep.ContinueWith(_ => body(), TaskScheduler.Default) : Task.Run(body);
            return Track(task);
        }

        private static JobHandle Track(Task task)
        {
            long id = Interlocked.Increment(ref lastId);
            running[id] = task;
            task.ContinueWith(_ => running.TryRemove(id, out Task _), TaskContinuationOptions.ExecuteSynchronously);
            return new JobHandle { id = id };
        }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            return JobHandle.Schedule(() => jobData.Execute(), dependsOn);
        }
    }

    public static class IJobParallelForExtensions
    {
        // Runs every index once, in parallel; the batch count is left to the thread pool.
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            return JobHandle.Schedule(() => Parallel.For(0, arrayLength, i =>
            {
                T copy = jobData;
                JobsUtility.Run(() => copy.Execute(i));
            }), dependsOn);
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        [ThreadStatic]
        private static bool executing;

        public static int JobWorkerMaximumCount => Environment.ProcessorCount;

        public static bool IsExecutingJob => executing;

        internal static void Run(Action action)
        {
            bool previous = executing;
            executing = true;
            try
            {
                action();
            }
            finally
            {
                executing = previous;
            }
        }
    }
}
