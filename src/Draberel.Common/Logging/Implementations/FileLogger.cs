using System.IO;

namespace Draberel.Common.Logging.Implementations;
public class FileLogger : FileLoggerBase
{   
    public FileLogger()
    {
    }

    public FileLogger(string logPath, string logFileName)
        : base(logPath, logFileName)
    {
    }

    protected override bool FileExists(string path)
    {
        return File.Exists(path);
    }

    protected override long FileSize(string path)
    {
        // Length throws if the file does not exist.
        return new FileInfo(path).Length;
    }

    protected override void FileDelete(string path)
    {
        File.Delete(path);
    }

    protected override void FileAppendAllText(string path, string contents)
    {
        File.AppendAllText(path, contents, System.Text.Encoding.UTF8);
    }

    protected override Stream OpenStreamForRead(string path)
    {
        // FileMode.Open throws if the file is missing. Read access alone, sharing writes, so a
        // read-only file or one another process writes to can still be read.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    protected override Stream OpenStreamForWrite(string path)
    {
        // FileMode.Create truncates an existing file to zero length, or creates it.
        return new FileStream(path, FileMode.Create, FileAccess.Write);
    }
}
