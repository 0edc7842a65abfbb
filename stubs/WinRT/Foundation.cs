// Plain stand-in for the Windows Runtime API on Linux (Windows.Foundation): the asynchronous
// operations are thin wrappers over Task, and ValueSet is a string-to-object Dictionary.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>
    /// Event handler with a typed sender.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// An asynchronous operation with a result; await it, or turn it into a Task with AsTask().
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>
    /// An asynchronous action without a result; await it.
    /// </summary>
    public interface IAsyncAction
    {
    }

    /// <summary>
    /// IAsyncOperation over a Task.
    /// </summary>
    internal sealed class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal TaskAsyncOperation(Task<TResult> inner)
        {
            Inner = inner;
        }

        internal Task<TResult> Inner { get; }

        /// <summary>
        /// Runs the function at once; its result, or its exception, is in the returned operation.
        /// </summary>
        internal static TaskAsyncOperation<TResult> Run(Func<TResult> function)
        {
            try
            {
                return new TaskAsyncOperation<TResult>(Task.FromResult(function()));
            }
            catch (Exception ex)
            {
                return new TaskAsyncOperation<TResult>(Task.FromException<TResult>(ex));
            }
        }
    }

    /// <summary>
    /// IAsyncAction over a Task.
    /// </summary>
    internal sealed class TaskAsyncAction : IAsyncAction
    {
        internal TaskAsyncAction(Task inner)
        {
            Inner = inner;
        }

        internal Task Inner { get; }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// The App Service message: a string-to-object dictionary.
    /// </summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
