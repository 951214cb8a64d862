/*
 * Runs print jobs on one background thread in posting order; the thread is started by the static
 * constructor on first use. A job's exception is caught and dropped so later jobs still run.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 后台打印队列：单个后台线程按投递顺序执行（小票先于厨打与杯贴）；
    /// 某个任务失败只丢弃该任务，不影响后面的任务，也不影响结账。
    /// </summary>
    public static class PrintQueue
    {
        private static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();

        /// <summary>
        /// True only on the worker thread; Post uses it to tell whether it is already inside a job.
        /// </summary>
        [ThreadStatic]
        private static bool _onWorker;

        static PrintQueue()
        {
            Thread worker = new Thread(Run) { IsBackground = true, Name = "PrintQueue" };
            worker.Start();
        }

        public static void Enqueue(Action job)
        {
            Jobs.Add(job);
        }

        /// <summary>已在队列线程上则就地执行（保持同一任务内的先后），否则投递；失败同样吞掉。</summary>
        internal static void Post(Action job)
        {
            // Inside a job, running inline keeps nested posts in order instead of sending them
            // behind later jobs.
            if (!_onWorker) { Enqueue(job); return; }
            try { job(); }
            catch (Exception) { /* 小票失败不拦下同一任务里的钱箱与厨打 */ }
        }

        private static void Run()
        {
            _onWorker = true;
            foreach (Action job in Jobs.GetConsumingEnumerable())
            {
                try { job(); }
                catch (Exception) { /* 打印失败不影响结账 */ }
            }
        }
    }
}
