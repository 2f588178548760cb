using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelvera.SharePoint.Core.Utilities
{
    /// <summary>
    /// A value fetched asynchronously on first access; Value is the task of that fetch.
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        public AsyncLazy(Func<Task<T>> taskFactory, LazyThreadSafetyMode mode) : base(taskFactory, mode)
        {
        }
    }
}
