// Plain stand-in for the Windows Runtime API on Linux (Windows.ApplicationModel): the package
// identity of an unpackaged program.
using System;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    /// <summary>
    /// The running program as a package: a fixed identity, installed in the program's own folder.
    /// </summary>
    public sealed class Package
    {
        private Package()
        {
        }

        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();

        /// <summary>
        /// The program's own folder (AppContext.BaseDirectory).
        /// </summary>
        public StorageFolder InstalledLocation
        {
            get { return new StorageFolder(AppContext.BaseDirectory); }
        }
    }

    /// <summary>
    /// The package identity.
    /// </summary>
    public sealed class PackageId
    {
        internal PackageId()
        {
        }

        public string FamilyName
        {
            get { return "EvteMex.Linux"; }
        }
    }
}
