// Stand-in for the agent host's file, directory, path, drive and zip managers: plain System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brimerel.Agent.Service.Contracts;

namespace Brimerel.Agent.Host
{
    public class FileManager : IFileManager
    {
        public void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public void WriteAllLines(string path, List<string> contents)
        {
            File.WriteAllLines(path, contents);
        }

        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public FileInfo GetFileInfo(string path)
        {
            return new FileInfo(path);
        }
    }

    public class DirectoryManager : IDirectoryManager
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public DirectoryInfo GetDirectoryInfo(string path)
        {
            return new DirectoryInfo(path);
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public FileInfo[] GetFilesFromDirectory(DirectoryInfo directoryInfo, string searchPattern)
        {
            return directoryInfo.GetFiles(searchPattern);
        }

        /// <summary>
        /// Copies the files of sourcePath and its subfolders last written on the days from
        /// startDate to endDate, keeping the subfolders.
        /// </summary>
        public void CopyDirectoryFiles(string sourcePath, string destinationPath, DateTime startDate, DateTime endDate)
        {
            var source = new DirectoryInfo(sourcePath);
            foreach (var file in source.GetFiles("*", SearchOption.AllDirectories)
                .Where(i => i.LastWriteTime.Date >= startDate.Date && i.LastWriteTime.Date <= endDate.Date))
            {
                var destFile = Path.Combine(destinationPath, file.FullName.Substring(source.FullName.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                file.CopyTo(destFile, true);
            }
        }
    }

    public class PathManager : IPathManager
    {
        public string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }
    }

    public class DriveManager : IDriveManager
    {
        public DriveInfo GetDriveInfo(string driveName)
        {
            return new DriveInfo(driveName);
        }
    }

    public class ZipFileManager : IZipFileManager
    {
        public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName)
        {
            ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName);
        }

        public void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName)
        {
            ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName);
        }
    }
}
