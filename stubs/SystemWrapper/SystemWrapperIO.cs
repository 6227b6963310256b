// Stand-in for the SystemWrapper library (SystemInterface.IO, SystemWrapper.IO): thin injectable wrappers over System.IO.
using System;
using System.IO;
using SystemInterface.IO;

namespace SystemInterface.IO
{
    public interface IPath
    {
        string Combine(string path1, string path2);

        string GetFileName(string path);

        string GetTempPath();

        string ChangeExtension(string path, string extension);
    }

    public interface IDirectory
    {
        bool Exists(string path);

        void CreateDirectory(string path);

        void Delete(string path, bool recursive);

        void Move(string sourceDirName, string destDirName);

        string[] GetDirectories(string path);
    }

    public interface IFile
    {
        bool Exists(string path);

        IFileStream Create(string path);

        IFileStream Open(string path, FileMode mode);

        IFileStream OpenRead(string path);

        string ReadAllText(string path);

        void Delete(string path);
    }

    public interface IFileStream : IDisposable
    {
        FileStream StreamInstance { get; }

        void SetLength(long value);
    }
}

namespace SystemWrapper.IO
{
    public class PathWrap : IPath
    {
        public string Combine(string path1, string path2) => Path.Combine(path1, path2);

        public string GetFileName(string path) => Path.GetFileName(path);

        public string GetTempPath() => Path.GetTempPath();

        public string ChangeExtension(string path, string extension) => Path.ChangeExtension(path, extension);
    }

    public class DirectoryWrap : IDirectory
    {
        public bool Exists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);

        public void Move(string sourceDirName, string destDirName) => Directory.Move(sourceDirName, destDirName);

        public string[] GetDirectories(string path) => Directory.GetDirectories(path);
    }

    public class FileWrap : IFile
    {
        public bool Exists(string path) => File.Exists(path);

        public IFileStream Create(string path) => new FileStreamWrap(File.Create(path));

        public IFileStream Open(string path, FileMode mode) => new FileStreamWrap(File.Open(path, mode));

        public IFileStream OpenRead(string path) => new FileStreamWrap(File.OpenRead(path));

        public string ReadAllText(string path) => File.ReadAllText(path);

        public void Delete(string path) => File.Delete(path);
    }

    public class FileStreamWrap : IFileStream
    {
        public FileStreamWrap(FileStream stream)
        {
            StreamInstance = stream;
        }

        public FileStream StreamInstance { get; }

        public void SetLength(long value) => StreamInstance.SetLength(value);

        public void Dispose() => StreamInstance.Dispose();
    }

    public class FileInfoWrap
    {
        private readonly FileInfo fileInfo;

        public FileInfoWrap(string fileName)
        {
            fileInfo = new FileInfo(fileName);
        }

        public long Length => fileInfo.Length;
    }
}
