/*
 * Wraps SMBLibrary to connect, sign in and open one share, then create folders and write, read,
 * probe and rename files through that single tree connection. Open is the only way to get a
 * session: it either returns one fully connected or disconnects the client and rethrows. Each file
 * operation opens a handle with CreateFile, does its work and closes the handle before returning,
 * even when a later step throws. Failures surface as IOException whose message names the action
 * and the NT status; Dispose closes the tree, logs off and disconnects.
 */
using System;
using System.IO;
using SMBLibrary;
using SMBLibrary.Client;

namespace TELTATRO.ETL.DataLoader.Core.FileHandling
{
    /// <summary>
    /// One signed-in conversation with a share, logged off again on dispose.
    /// Nothing here is thread-safe.
    /// </summary>
    internal sealed class SMBShareSession : IDisposable
    {
        /// <summary>
        /// Owned by the session from Open onward; Dispose logs it off and disconnects it.
        /// </summary>
        private readonly ISMBClient _client;
        /// <summary>
        /// The tree connection to the configured share; every path passed to the methods is opened
        /// through it.
        /// </summary>
        private readonly ISMBFileStore _store;

        private SMBShareSession(ISMBClient client, ISMBFileStore store)
        {
            _client = client;
            _store = store;
        }

        public static SMBShareSession Open(ISMBClient client, SMBFileShareConfiguration configuration)
        {
            try
            {
                // DirectTCPTransport speaks SMB straight over TCP port 445, which is why the error
                // message names that port.
                if (!client.Connect(configuration.Host, SMBTransportType.DirectTCPTransport))
                {
                    throw new IOException(
                        "Could not connect to " + configuration.Host + " on port 445.");
                }

                NTStatus status = client.Login(string.Empty, configuration.Username, configuration.Password);
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    throw new IOException(
                        "Signing in to " + configuration.Host + " as '" + configuration.Username
                        + "' failed: " + status + ".");
                }

                // TreeConnect reports its result through status, so the returned store is only
                // kept after that check passes.
                ISMBFileStore store = client.TreeConnect(configuration.ShareName, out status);
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    throw new IOException(
                        "Opening share '" + configuration.ShareName + "' on " + configuration.Host
                        + " failed: " + status + ".");
                }

                return new SMBShareSession(client, store);
            }
            catch
            {
                // A connect that failed half way has to be taken back down
                // here, as no caller ever gets a session to dispose.
                try { client.Disconnect(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Opens each folder of the path, creating it when it is missing; a
        /// folder that is already there is not a failure.
        /// </summary>
        public void EnsureFolder(string folderPath)
        {
            string current = string.Empty;
            // For 'a\b\c' the loop opens 'a', then 'a\b', then 'a\b\c', so parents exist before
            // children; empty segments from doubled or edge backslashes are skipped, and an empty
            // path does nothing.
            foreach (string part in folderPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.Length == 0 ? part : current + "\\" + part;

                // FILE_DIRECTORY_FILE means a plain file with that name is not accepted as the
                // folder, so the loop stops there with an IOException.
                NTStatus status = _store.CreateFile(
                    out object folder,
                    out FileStatus _,
                    current,
                    AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                    SMBLibrary.FileAttributes.Directory,
                    ShareAccess.Read | ShareAccess.Write,
                    CreateDisposition.FILE_OPEN_IF,
                    CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                    null);

                if (status != NTStatus.STATUS_SUCCESS)
                {
                    throw Failed("creating folder '" + current + "'", status);
                }

                // The handle was only needed to make the folder exist, so it is closed straight
                // away.
                _store.CloseFile(folder);
            }
        }

        public void WriteFile(string path, byte[] bytes, bool replaceExisting)
        {
            // FILE_CREATE fails on an existing file, which the collision check below turns into
            // its own message; FILE_OVERWRITE_IF creates the file or truncates it.
            CreateDisposition disposition = replaceExisting
                ? CreateDisposition.FILE_OVERWRITE_IF
                : CreateDisposition.FILE_CREATE;

            // ShareAccess.None keeps others from opening the file while it is being written.
            NTStatus status = _store.CreateFile(
                out object handle,
                out FileStatus _,
                path,
                AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.None,
                disposition,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            if (status == NTStatus.STATUS_OBJECT_NAME_COLLISION)
            {
                throw new IOException(
                    "'" + path + "' is already on the share and was not replaced.");
            }
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw Failed("opening '" + path + "' for writing", status);
            }

            try
            {
                // Capped at int.MaxValue so the cast to int cannot overflow.
                int chunk = (int)Math.Min(_store.MaxWriteSize, int.MaxValue);

                long position = 0;
                // Each pass advances by what the server reports as written, so a short write makes
                // the next piece start where it stopped; 150000 bytes with a 65536 limit go out as
                // 65536, 65536 and 18928. An empty array writes nothing and leaves an empty file.
                while (position < bytes.Length)
                {
                    int length = (int)Math.Min(chunk, bytes.Length - position);
                    byte[] piece = new byte[length];
                    Array.Copy(bytes, position, piece, 0, length);

                    int written;
                    status = _store.WriteFile(out written, handle, position, piece);
                    // A zero count reported with success would never move position, so it is
                    // treated as a failure instead of looping forever.
                    if (status != NTStatus.STATUS_SUCCESS || written <= 0)
                    {
                        throw Failed("writing '" + path + "'", status);
                    }

                    position += written;
                }
            }
            finally
            {
                // Closed in finally so a failed write does not leave the handle open on the share.
                _store.CloseFile(handle);
            }
        }

        /// <summary>
        /// Null when the file is not on the share.
        /// </summary>
        public byte[] ReadFile(string path)
        {
            NTStatus status = _store.CreateFile(
                out object handle,
                out FileStatus _,
                path,
                AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            // A missing file, a missing folder on the path, or a path naming a folder all count as
            // absent rather than as errors.
            if (IsMissing(status))
            {
                return null;
            }
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw Failed("opening '" + path + "'", status);
            }

            try
            {
                using (MemoryStream result = new MemoryStream())
                {
                    int chunk = (int)Math.Min(_store.MaxReadSize, int.MaxValue);

                    long position = 0;
                    // Reads go on until the server reports end of file or hands back no bytes;
                    // either one ends the file.
                    while (true)
                    {
                        byte[] piece;
                        status = _store.ReadFile(out piece, handle, position, chunk);

                        if (status == NTStatus.STATUS_END_OF_FILE)
                        {
                            break;
                        }
                        if (status != NTStatus.STATUS_SUCCESS)
                        {
                            throw Failed("reading '" + path + "'", status);
                        }
                        if (piece.Length == 0)
                        {
                            break;
                        }

                        result.Write(piece, 0, piece.Length);
                        // Advancing by what actually arrived keeps the offsets right when the
                        // server returns less than chunk.
                        position += piece.Length;
                    }

                    return result.ToArray();
                }
            }
            finally
            {
                _store.CloseFile(handle);
            }
        }

        public bool FileExists(string path)
        {
            NTStatus status = _store.CreateFile(
                out object handle,
                out FileStatus _,
                path,
                AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            if (IsMissing(status))
            {
                return false;
            }
            // Any status other than success or absence, such as refused access, throws rather than
            // reporting false.
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw Failed("opening '" + path + "'", status);
            }

            _store.CloseFile(handle);
            return true;
        }

        public void RenameFile(string oldPath, string newPath)
        {
            // DELETE access and delete sharing on the handle are what let the server rename the
            // file.
            NTStatus status = _store.CreateFile(
                out object handle,
                out FileStatus _,
                oldPath,
                AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE | AccessMask.DELETE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw Failed("opening '" + oldPath + "' to rename it", status);
            }

            try
            {
                FileRenameInformationType2 rename = new FileRenameInformationType2();
                rename.FileName = newPath;
                // Any file already at the new path is replaced.
                rename.ReplaceIfExists = true;

                status = _store.SetFileInformation(handle, rename);
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    throw Failed("renaming '" + oldPath + "' to '" + newPath + "'", status);
                }
            }
            finally
            {
                _store.CloseFile(handle);
            }
        }

        public void Dispose()
        {
            // Each step has its own catch, so a failure in one still lets the later ones run and
            // Dispose never throws; the tree is closed before logoff, then the connection is
            // dropped.
            try { _store.Disconnect(); } catch { }
            try { _client.Logoff(); } catch { }
            try { _client.Disconnect(); } catch { }
        }

        private static bool IsMissing(NTStatus status)
        {
            // ReadFile and FileExists both use this check, so they treat these four statuses alike
            // as the file being absent.
            return status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND
                || status == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND
                || status == NTStatus.STATUS_FILE_IS_A_DIRECTORY
                || status == NTStatus.STATUS_NOT_A_DIRECTORY;
        }

        private static IOException Failed(string action, NTStatus status)
        {
            return new IOException("The share refused " + action + ": " + status + ".");
        }
    }
}
