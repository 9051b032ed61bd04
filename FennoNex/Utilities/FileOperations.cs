/*
 * Creates temporary folders, deletes folders on a best-effort basis, and creates and extracts zip
 * files. GetTempFolder makes a GUID-named folder under the system temp path. The caller later
 * removes that folder with DeleteFolder, which logs and swallows any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace FennoNex.Utilities
{
    public static class FileOperations
    {
        /// <summary>
        /// Creates a unique temporary folder.
        /// The caller is responsible for cleaning it up via <see cref="DeleteFolder"/> when done.
        /// </summary>
        public static string GetTempFolder()
        {
            string tempFolder = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            // The folder exists before its path is returned.
            Directory.CreateDirectory(tempFolder);
            return tempFolder;
        }

        /// <summary>
        /// Deletes a folder and its contents, ignoring locked or inaccessible files.
        /// </summary>
        public static void DeleteFolder(string folderPath, ILogger? logger = null)
        {
            try
            {
                // A missing folder is a no-op; a recursive delete that fails part way can leave
                // the folder partly removed, and the failure is only logged.
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "DeleteFolder failed for {FolderPath}", folderPath);
            }
        }

        public static void CreateZipFile(FileInfo file, string archiveFilePath)
        {
            CreateZipFile(new List<FileInfo> { file }, archiveFilePath);
        }

        public static void CreateZipFile(IEnumerable<FileInfo> files, string archiveFilePath)
        {
            // File.Create replaces any existing file at this path. The using declarations dispose
            // the archive before the stream, so the zip is finished before the file closes.
            using var zip = File.Create(archiveFilePath);
            using ZipArchive archive = new (zip, ZipArchiveMode.Create);
            foreach (FileInfo file in files)
            {
                // The archive is flat: entries are named by file name alone, dropping each file's
                // folder.
                archive.CreateEntryFromFile(file.FullName, file.Name, CompressionLevel.Fastest);
            }
        }

        public static void UnzipFile(string archiveFilePath, string outputFolderPath)
        {
            // This overload does not overwrite, so an existing file in the output folder makes
            // extraction throw.
            ZipFile.ExtractToDirectory(archiveFilePath, outputFolderPath);
        }
    }
}
