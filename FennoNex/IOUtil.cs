/*
 * Static file-system helpers for upload and download work: unique temp folders, best-effort folder
 * deletion, creating and extracting zip archives, opening a folder in Explorer, and probing write
 * access. Zip failures are logged and rethrown to the caller. Delete and open failures are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Serilog;

namespace FennoNex;

public class IOUtil
{
    private static readonly ILogger _log = Log.ForContext(typeof(IOUtil));

    /// <summary>
    ///     Used when we need a temp folder on the user's computer. In case some operation locks any files, this ensures we
    ///     can delete them next time we upload as the folder is uniquely named.
    /// </summary>
    public static string GetTempFolder()
    {
        // A fresh GUID name gives every call its own folder, even when files in an earlier one are
        // still locked.
        var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(tempFolder);
        return tempFolder;
    }

    public static void DeleteFolder(string tempFolder)
    {
        try
        {
            // The delete is recursive. A failure is logged as a warning and not thrown, so a
            // locked file just leaves the folder behind.
            if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true);
        }
        catch (Exception e)
        {
            _log.Warning(e, "DeleteFolder failed for {DeleteFolder}", tempFolder);
        }
    }

    public static void CreateZipFile(FileInfo file, string archiveFilePath)
    {
        // Wraps the single file in a list so both overloads share one path.
        CreateZipFile(new List<FileInfo> { file }, archiveFilePath);
    }

    public static void CreateZipFile(IEnumerable<FileInfo> files, string archiveFilePath)
    {
        try
        {
            // File.Create overwrites an existing archive. The archive is disposed before the
            // stream, which writes the zip's central directory while the stream is still open.
            using var fileStream = File.Create(archiveFilePath);
            using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);
            foreach (var file in files)
                archive.CreateEntryFromFile(file.FullName, file.Name, CompressionLevel.Fastest);
        }
        catch (Exception e)
        {
            _log.Error(e, "Error creating zip file {ArchiveFilePath}", archiveFilePath);
            throw;
        }
    }

    public static void UnzipFile(string archiveFilePath, string outputFolderPath)
    {
        try
        {
            // With this overload, extraction fails if a file it would write already exists in the
            // output folder.
            ZipFile.ExtractToDirectory(archiveFilePath, outputFolderPath);
        }
        catch (Exception e)
        {
            _log.Error(e, "Error unzipping file {ArchiveFilePath}", archiveFilePath);
            throw;
        }
    }

    public static void OpenFolder(string folderPath)
    {
        try
        {
            if (Directory.Exists(folderPath))
            {
                var startInfo = new ProcessStartInfo { FileName = "explorer.exe" };
                // ArgumentList passes the path as a single argument, so spaces need no manual
                // quoting.
                startInfo.ArgumentList.Add(folderPath);
                Process.Start(startInfo);
            }
            else
                RhinoUtil.ShowError("Directory does not exist\n" + folderPath, "");
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not open folder: {FolderPath}", folderPath);
        }
    }

    public static bool HasWriteAccessToFolder(string folderPath)
    {
        try
        {
            // A file is created and removed at once, so true means a write really succeeded.
            using (File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
