/*
 * Maps relative names onto files in one per-client folder, either in isolated storage or under a
 * given directory on disk. Every operation passes its name through ResolveTarget, which rejects
 * certain leading characters and prefixes BaseDirectory. The call then goes to IsolatedStorageFile
 * or to System.IO, depending on the mode fixed at construction. The constructor works out the
 * client folder and creates it, and the instance owns the isolated store and disposes it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Permissions;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    [ExcludeFromCodeCoverage]
    public class FileStreamContext : IDisposable
    {
        /// <summary>
        /// The store is isolated per user, app domain and assembly identity.
        /// </summary>
        private const IsolatedStorageScope DefaultIsolatedStorageScope = IsolatedStorageScope.User | IsolatedStorageScope.Domain | IsolatedStorageScope.Assembly;

        private readonly bool _useIsolatedStorage;
        private readonly string _clientHash;
        private readonly IsolatedStorageFile _isolatedStorageFile;

        public string BaseDirectory { get; private set; }

        public FileStreamContext(string clientID, bool useIsolatedStorage = true, string baseDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(clientID))
            {
                throw new ArgumentNullException(nameof(clientID));
            }

            // Disk mode has nowhere to put files without a base directory.
            if (!useIsolatedStorage && string.IsNullOrWhiteSpace(baseDirectory))
            {
                throw new ArgumentNullException(nameof(baseDirectory));
            }

            _useIsolatedStorage = useIsolatedStorage;
            this.BaseDirectory = baseDirectory ?? string.Empty;

            // The separator is appended before combining so the client folder always ends up
            // nested under the base directory; an empty base (isolated storage) stays empty so
            // the client folder is relative to the store root.
            if (this.BaseDirectory.Length > 0 && !this.BaseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                this.BaseDirectory += Path.DirectorySeparatorChar;
            }

            // The folder name is derived from the SHA1 of the client ID, so clients never share
            // files or keys; the 12 passed here limits it to 12 characters.
            _clientHash = clientID.GetSHA1(true, 12);
            // For example, "C:\data" becomes "C:\data\<hash>\"; in isolated mode the empty base
            // gives "<hash>\", relative to the store root.
            this.BaseDirectory = Path.Combine(this.BaseDirectory, _clientHash + Path.DirectorySeparatorChar);

            if (useIsolatedStorage)
            {
                // Null evidence types select the identity of the current domain and assembly.
                _isolatedStorageFile = IsolatedStorageFile.GetStore(DefaultIsolatedStorageScope, null, null);
            }

            // An empty path resolves to the client folder itself, so this ensures it exists before
            // anything is read or written.
            if (!this.DirectoryExists(string.Empty))
            {
                this.CreateDirectory(string.Empty);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_isolatedStorageFile != null)
                {
                    _isolatedStorageFile.Dispose();
                }
            }
        }

        public virtual FileStream OpenRead(string path)
        {
            var target = this.ResolveTarget(path);
            return _useIsolatedStorage
                ? (new IsolatedStorageFileStream(target, FileMode.Open, FileAccess.Read, _isolatedStorageFile))
                : (new FileStream(target, FileMode.Open, FileAccess.Read));
        }

        public virtual FileStream OpenWrite(string path, bool overwrite = true)
        {
            // For a plain name such as "cc.oa.sid" the directory is "", which resolves to the
            // client folder; this recreates the folder after DeleteTree.
            var directory = Path.GetDirectoryName(path);

            if (!this.DirectoryExists(directory))
            {
                this.CreateDirectory(directory);
            }

            var target = this.ResolveTarget(path);
            // CreateNew throws IOException when the file already exists.
            var fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;
            return _useIsolatedStorage
                ? (new IsolatedStorageFileStream(target, fileMode, FileAccess.ReadWrite, _isolatedStorageFile))
                : (new FileStream(target, fileMode, FileAccess.ReadWrite));
        }

        public virtual bool FileExists(string path)
        {
            var target = this.ResolveTarget(path);
            // Listing file names with the exact path as the pattern serves as an existence check
            // in isolated storage.
            return _useIsolatedStorage
                ? (_isolatedStorageFile.GetFileNames(target).Any())
                : (File.Exists(target));
        }

        public bool DirectoryExists(string path)
        {
            var target = this.ResolveTarget(path);

            // BaseDirectory ends in a separator, so for example "<hash>\" is trimmed to "<hash>"
            // before the existence check.
            if (target.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                target = target.TrimEnd(Path.DirectorySeparatorChar);
            }

            return _useIsolatedStorage
                ? (_isolatedStorageFile.DirectoryExists(target))
                : (Directory.Exists(target));
        }

        public void CreateDirectory(string path)
        {
            var target = this.ResolveTarget(path);
            if (_useIsolatedStorage)
            {
                _isolatedStorageFile.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(target);
            }
        }

        public virtual void Delete(string path)
        {
            var target = this.ResolveTarget(path);
            if (_useIsolatedStorage)
            {
                _isolatedStorageFile.DeleteFile(target);
            }
            else
            {
                File.Delete(target);
            }
        }

        public virtual void DeleteTree(string path)
        {
            var target = this.ResolveTarget(path);

            if (_useIsolatedStorage)
            {
                DeleteIsolatedStorageDirectory(_isolatedStorageFile, target);
            }
            else
            {
                Directory.Delete(target, true);
            }
        }

        /// <summary>
        /// Rejects names starting with a separator, an alternate separator or '.', such as "/x" or
        /// "..\x". Path.Combine would otherwise discard the base for a rooted name.
        /// </summary>
        private string ResolveTarget(string path)
        {
            if (path.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(".", StringComparison.OrdinalIgnoreCase))
            {
                throw new OAuthStorageException("An insecure path was specified");
            }

            return Path.Combine(this.BaseDirectory, path);
        }

        /// <summary>
        /// Isolated storage deletes only empty directories, so files are removed first, then
        /// subdirectories recursively, then the directory itself.
        /// </summary>
        private static void DeleteIsolatedStorageDirectory(IsolatedStorageFile isolatedStorageFile, string path)
        {
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                path += Path.DirectorySeparatorChar;
            }

            // With path "a\", the pattern "a\*" lists only the entries directly inside "a".
            var pattern = path + "*";

            var files = isolatedStorageFile.GetFileNames(pattern);
            foreach (var file in files)
            {
                // GetFileNames returns bare names, so each is combined with the directory path
                // before deletion.
                isolatedStorageFile.DeleteFile(Path.Combine(path, file));
            }

            var directories = isolatedStorageFile.GetDirectoryNames(pattern);
            foreach (var subDirectory in directories)
            {
                DeleteIsolatedStorageDirectory(isolatedStorageFile, Path.Combine(path, subDirectory));
            }

            isolatedStorageFile.DeleteDirectory(path);
        }
    }
}
