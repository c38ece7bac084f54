/*
 * Stand-in for the maker's shared Integrate library (Integrate.SharedFunctions), which cannot be
 * had here: the log and file manager members that CallingServices calls. Each line goes to
 * standard output with a timestamp; debug lines only after SetDebug(true).
 */
using System;
using System.IO;

namespace Integrate.SharedFunctions
{
    public class Log
    {
        private readonly string _name;
        private readonly string _version;
        private bool _debug;

        public Log(string name, string version)
        {
            _name = name;
            _version = version;
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public void LogMessage(string message)
        {
            Write("INFO", _name, message);
        }

        public void LogMessage(string source, string message)
        {
            Write("INFO", source, message);
        }

        public void LogError(string source, string message)
        {
            Write("ERROR", source, message);
        }

        public void LogError(string source, Exception exception)
        {
            Write("ERROR", source, exception.ToString());
        }

        public void DebugLogMessage(string source, string message)
        {
            if (_debug)
            {
                Write("DEBUG", source, message);
            }
        }

        private void Write(string level, string source, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {_name} {_version} | {source} | {message}");
        }
    }

    public interface IFileManager
    {
        bool DoesFileExist(string path);
    }

    public class FileManager : IFileManager
    {
        private readonly Log _log;

        public FileManager(Log log)
        {
            _log = log;
        }

        public bool DoesFileExist(string path)
        {
            return File.Exists(path);
        }
    }
}
