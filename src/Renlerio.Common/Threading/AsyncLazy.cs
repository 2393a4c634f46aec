/*
 * A Lazy whose value is a task started on first access to Value. Awaiting the instance awaits that
 * task, and Lazy's default thread safety runs the factory at most once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Renlerio.Common.Threading
{
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        public AsyncLazy(Func<T> valueFactory)
            : base(() => Task.Factory.StartNew(valueFactory))
        {
        }

        /// <summary>
        /// Unwrap flattens the Task&lt;Task&lt;T&gt;&gt; from StartNew into the inner
        /// Task&lt;T&gt;.
        /// </summary>
        public AsyncLazy(Func<Task<T>> taskFactory)
            : base(() => Task.Factory.StartNew(taskFactory).Unwrap())
        {
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return Value.GetAwaiter();
        }
    }
}
