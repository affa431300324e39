using System;
using System.IO;

namespace ValvaVio.Instrumentation.Internal
{
    /// <summary>
    /// Deletes a logger's files (the base name with the date the file sink adds, in one folder) that
    /// are older than the retention. Checks at most once a day.
    /// </summary>
    public class LogRetentionPurger
    {
        private readonly string _baseName;
        private readonly string _folder;
        private readonly int _retentionDays;
        private readonly object _lock = new object();
        private DateTime _nextCheck = DateTime.MinValue;

        public LogRetentionPurger(string baseName, string folder, int retentionDays)
        {
            _baseName = baseName;
            _folder = folder;
            _retentionDays = retentionDays;
        }

        public void Check()
        {
            lock (_lock)
            {
                if (DateTime.UtcNow < _nextCheck)
                {
                    return;
                }
                _nextCheck = DateTime.UtcNow.AddDays(1);
            }

            DateTime oldest = DateTime.UtcNow.AddDays(-_retentionDays);
            foreach (string file in Directory.GetFiles(_folder, _baseName + "*"))
            {
                if (File.GetLastWriteTimeUtc(file) < oldest)
                {
                    File.Delete(file);
                }
            }
        }
    }
}
