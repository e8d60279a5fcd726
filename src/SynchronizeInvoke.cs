using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Nokia.Wezen
{
    /// <summary>
    /// Marshals calls to the thread that owns the instance, where they run one after another.
    /// </summary>
    public class SynchronizeInvoke
    {
        /// <summary>
        /// Calls waiting to run on the owning thread.
        /// </summary>
        private readonly BlockingCollection<Action> invocations = new BlockingCollection<Action>();

        /// <summary>
        /// The thread that owns the instance.
        /// </summary>
        private readonly Thread ownerThread;

        /// <summary>
        /// Constructor starts the owning thread.
        /// </summary>
        protected SynchronizeInvoke()
        {
            ownerThread = new Thread(Run);
            ownerThread.IsBackground = true;
            ownerThread.Start();
        }

        /// <summary>
        /// True when the caller is not on the owning thread and must call Invoke.
        /// </summary>
        public bool InvokeRequired
        {
            get { return Thread.CurrentThread != ownerThread; }
        }

        /// <summary>
        /// Runs the delegate on the owning thread and waits for it.
        /// </summary>
        /// <param name="method">Delegate to run.</param>
        /// <param name="args">Arguments of the delegate.</param>
        /// <returns>Return value of the delegate.</returns>
        public object Invoke(Delegate method, object[] args)
        {
            object result = null;
            ExceptionDispatchInfo exception = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                invocations.Add(() =>
                {
                    try
                    {
                        result = method.DynamicInvoke(args);
                    }
                    catch (Exception e)
                    {
                        // The delegate's own exception reaches the caller as itself, with its stack.
                        exception = ExceptionDispatchInfo.Capture(e is TargetInvocationException ? e.InnerException : e);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            if (exception != null)
            {
                exception.Throw();
            }

            return result;
        }

        /// <summary>
        /// Runs the invoked calls on the owning thread.
        /// </summary>
        private void Run()
        {
            foreach (Action invocation in invocations.GetConsumingEnumerable())
            {
                invocation();
            }
        }
    }
}
