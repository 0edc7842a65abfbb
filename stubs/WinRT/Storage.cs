// Plain stand-in for the Windows Runtime API on Linux (Windows.Storage): folders and files of the
// real file system. A '\' in any path or name given to these members is read as '/'.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage
{
    /// <summary>
    /// The program's data folders: LocalState and LocalCache under the folder named by the
    /// environment variable EVTEMEX_DATA (read when Current is first used), else under
    /// LocalApplicationData/EvteMex. Each folder is created when it is asked for.
    /// </summary>
    public sealed class ApplicationData
    {
        private static readonly object currentLock = new object();
        private static ApplicationData current;
        private readonly string dataFolder;

        private ApplicationData()
        {
            string folder = Environment.GetEnvironmentVariable("EVTEMEX_DATA");
            dataFolder = string.IsNullOrEmpty(folder)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvteMex")
                : folder;
        }

        public static ApplicationData Current
        {
            get
            {
                lock (currentLock)
                {
                    if (current == null)
                        current = new ApplicationData();
                    return current;
                }
            }
        }

        public StorageFolder LocalFolder
        {
            get { return Folder("LocalState"); }
        }

        public StorageFolder LocalCacheFolder
        {
            get { return Folder("LocalCache"); }
        }

        private StorageFolder Folder(string name)
        {
            StorageFolder folder = new StorageFolder(System.IO.Path.Combine(dataFolder, name));
            Directory.CreateDirectory(folder.Path);
            return folder;
        }
    }

    /// <summary>
    /// A folder of the file system. A missing folder or file gives FileNotFoundException.
    /// </summary>
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(ToLinuxPath(path)));
        }

        public string Path { get; }

        /// <summary>
        /// Turns the Windows separator '\' into '/'.
        /// </summary>
        internal static string ToLinuxPath(string path)
        {
            return path.Replace('\\', '/');
        }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return TaskAsyncOperation<StorageFolder>.Run(() => ExistingFolder(path));
        }

        /// <summary>
        /// Only OpenIfExists exists: the folder is created if missing, else opened.
        /// </summary>
        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return TaskAsyncOperation<StorageFolder>.Run(() =>
            {
                StorageFolder folder = new StorageFolder(System.IO.Path.Combine(Path, ToLinuxPath(desiredName)));
                Directory.CreateDirectory(folder.Path);
                return folder;
            });
        }

        /// <summary>
        /// Creates an empty file; an existing file gives IOException (the Windows default, FailIfExists).
        /// </summary>
        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName)
        {
            return TaskAsyncOperation<StorageFile>.Run(() =>
            {
                StorageFile file = new StorageFile(System.IO.Path.Combine(Path, ToLinuxPath(desiredName)));
                new FileStream(file.Path, FileMode.CreateNew).Dispose();
                return file;
            });
        }

        /// <summary>
        /// The name may be a path relative to this folder.
        /// </summary>
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return TaskAsyncOperation<StorageFile>.Run(() => StorageFile.ExistingFile(System.IO.Path.Combine(Path, ToLinuxPath(name))));
        }

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name)
        {
            return TaskAsyncOperation<StorageFolder>.Run(() => ExistingFolder(System.IO.Path.Combine(Path, ToLinuxPath(name))));
        }

        private static StorageFolder ExistingFolder(string path)
        {
            StorageFolder folder = new StorageFolder(path);
            if (!Directory.Exists(folder.Path))
                throw new FileNotFoundException("The folder does not exist.", folder.Path);
            return folder;
        }
    }

    /// <summary>
    /// A file that FileIO and OpenStreamForReadAsync can read.
    /// </summary>
    public interface IStorageFile
    {
        string Path { get; }
    }

    /// <summary>
    /// A file of the file system.
    /// </summary>
    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = System.IO.Path.GetFullPath(StorageFolder.ToLinuxPath(path));
        }

        public string Path { get; }

        /// <summary>
        /// A missing file gives FileNotFoundException.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return TaskAsyncOperation<StorageFile>.Run(() => ExistingFile(path));
        }

        internal static StorageFile ExistingFile(string path)
        {
            StorageFile file = new StorageFile(path);
            if (!File.Exists(file.Path))
                throw new FileNotFoundException("The file does not exist.", file.Path);
            return file;
        }
    }

    /// <summary>
    /// Reads and writes a whole file as UTF-8 text.
    /// </summary>
    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(IStorageFile file)
        {
            return new TaskAsyncOperation<string>(File.ReadAllTextAsync(file.Path));
        }

        public static IAsyncAction WriteTextAsync(IStorageFile file, string contents)
        {
            return new TaskAsyncAction(File.WriteAllTextAsync(file.Path, contents));
        }
    }

    /// <summary>
    /// What CreateFolderAsync does when the folder exists.
    /// </summary>
    public enum CreationCollisionOption
    {
        OpenIfExists = 3
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A random access stream; here only a holder of a .NET stream.
    /// </summary>
    public interface IRandomAccessStream
    {
    }

    /// <summary>
    /// The IRandomAccessStream that AsRandomAccessStream returns.
    /// </summary>
    internal sealed class StreamRandomAccessStream : IRandomAccessStream
    {
        internal StreamRandomAccessStream(Stream inner)
        {
            Inner = inner;
        }

        internal Stream Inner { get; }
    }
}
