/*
 * Provides thin wrappers over System.IO for checking, listing and deleting files and folders, plus
 * a FileStream that opens or creates a file while letting other handles read and write it.
 */
using System.Collections.Generic;
using System.IO;

namespace DM2WebLib.Utils
{
    public static class CVFile
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static void DeleteFileList(List<string> files)
        {
            // A null list does nothing; files are deleted in order, and an exception from one
            // stops the rest.
            files?.ForEach(File.Delete);
        }
    }

    public static class CVDirectory
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public static string[] GetAllFiles(string path, bool recursive)
        {
            // Returns full paths of every file, and with recursive also those of all subfolders.
            return Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public static void Delete(string path, bool recursive)
        {
            // Without recursive, Directory.Delete throws if the folder is not empty.
            Directory.Delete(path, recursive);
        }
    }

    /// <summary>
    /// File opened for reading, or created for writing, that others may read and write meanwhile.
    /// </summary>
    public class CVFileStream : FileStream
    {
        /// <summary>
        /// Write mode uses FileMode.Create, which empties an existing file; read mode needs the
        /// file to exist.
        /// </summary>
        public CVFileStream(string path, object options, bool write)
            : base(path, write ? FileMode.Create : FileMode.Open, write ? FileAccess.Write : FileAccess.Read, FileShare.ReadWrite)
        {
        }
    }
}
