using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Renlerio.Common.Threading
{
    /// <summary>
    /// A value made once, on first use, by a synchronous or an asynchronous factory; it is awaited.
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        public AsyncLazy(Func<T> valueFactory)
            : base(() => Task.Factory.StartNew(valueFactory))
        {
        }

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
