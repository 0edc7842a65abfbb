// Plain stand-in for the Windows Runtime API on Linux: the extension methods that await the
// Windows Runtime operations and convert storage files and streams.
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace System
{
    /// <summary>
    /// Await support for IAsyncOperation and IAsyncAction.
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((TaskAsyncAction)source).Inner.GetAwaiter();
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((TaskAsyncOperation<TResult>)source).Inner;
        }
    }
}

namespace System.IO
{
    /// <summary>
    /// Opens a storage file as a .NET stream.
    /// </summary>
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile)
        {
            try
            {
                return Task.FromResult<Stream>(File.OpenRead(windowsRuntimeFile.Path));
            }
            catch (Exception ex)
            {
                return Task.FromException<Stream>(ex);
            }
        }
    }

    /// <summary>
    /// Converts between .NET streams and random access streams.
    /// </summary>
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
        {
            return new StreamRandomAccessStream(stream);
        }

        /// <summary>
        /// Gives back the stream that AsRandomAccessStream wrapped.
        /// </summary>
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            return ((StreamRandomAccessStream)windowsRuntimeStream).Inner;
        }
    }
}
