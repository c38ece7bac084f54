/*
 * Reads and writes one storage file on disk. Each file operation holds this instance's lock, so
 * calls through the same instance do not overlap. A second instance on the same path has its own
 * lock.
 */
using System.IO;
using Integrate.SharedFunctions;

namespace CallingServices.storage
{
    class LocalFileStorage
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;

        private readonly string _fileLocation;

        private object _thisLock = new object();

        public LocalFileStorage(Log log, CallGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;

            // Only this constructor creates the folder, and the path overload expects its folder
            // to exist already.
            Directory.CreateDirectory("C:\\Mivabex\\Integrate\\");
            _fileLocation = "C:\\Mivabex\\Integrate\\CallServicesStorage.json";
        }

        public LocalFileStorage(string fileLocation, Log log, CallGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;

            _fileLocation = fileLocation;
        }

        public bool CheckFile()
        {
            lock (_thisLock)
            {
                return File.Exists(_fileLocation);                
            }
          
        }

        public void WriteTo(object msg)
        {
            lock (_thisLock)
            {
                // Deleting first makes the append a full replacement with msg.ToString().
                // File.Delete does not fail when the file is absent.
                File.Delete(_fileLocation);

                File.AppendAllText(_fileLocation, msg.ToString());                
            }
        }

        /// <summary>
        /// Keeps a copy of the file beside it, under its name with the suffix added
        /// </summary>
        public void KeepCopy(string suffix)
        {
            lock (_thisLock)
            {
                // Overwrites any earlier copy with the same suffix, and throws if the file does
                // not exist yet.
                File.Copy(_fileLocation, _fileLocation + suffix, true);
            }
        }

        public string Read()
        {
            lock (_thisLock)
            {
                // Throws when the file is missing, so call CheckFile first.
                return File.ReadAllText(_fileLocation);                
            }
        }
    }
}
