/*
 * Keeps the list of optimization records in memory and persists it as indented JSON in a file
 * under the user's roaming application data folder. The constructor loads the file once. After
 * that, every change goes to the in-memory list first, and the whole list is rewritten to disk
 * inside the same lock. HistoryChanged is then raised outside the lock. Readers get sorted copies,
 * so they can enumerate while records are being added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.Model.History;

namespace WinMemoryCleaner.Service.History
{
    public sealed class OptimizationHistoryService
    {
        /// <summary>
        /// Instance creates one shared object on first access; because the constructor is public,
        /// calling new gives a separate cache that reads and writes the same file.
        /// </summary>
        private static readonly Lazy<OptimizationHistoryService> _instance =
            new Lazy<OptimizationHistoryService>(() => new OptimizationHistoryService());

        public static OptimizationHistoryService Instance => _instance.Value;

        public event Action? HistoryChanged;

        private readonly object _lock = new object();
        /// <summary>
        /// Ordered with the most recently added record first; read and replaced only under _lock.
        /// </summary>
        private List<OptimizationHistoryRecord> _cache;
        private readonly string _storageFilePath;
        private const int MaxHistoryRecords = 300;

        public OptimizationHistoryService()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorroTra");
            // A failure to create the folder is ignored here; it then shows up as a logged write
            // error in SaveToDisk.
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch { }

            _storageFilePath = Path.Combine(dir, "optimization_history.json");
            LoadFromDisk();
        }

        public IReadOnlyList<OptimizationHistoryRecord> GetHistory()
        {
            lock (_lock)
            {
                // Returns a new sorted list, so later changes to the cache do not reach the
                // caller; the record objects themselves are shared, not copied.
                return _cache.OrderByDescending(r => r.Timestamp).ToList();
            }
        }

        public IReadOnlyList<OptimizationHistoryRecord> GetRecentRecords(int count = 5)
        {
            lock (_lock)
            {
                return _cache.OrderByDescending(r => r.Timestamp).Take(count).ToList();
            }
        }

        /// <summary>
        /// Null records are ignored and raise no event. New records go to the front; once the count
        /// passes 300, only the first 300 in list order are kept, so adding the 301st drops the
        /// last entry.
        /// </summary>
        public void AddRecord(OptimizationHistoryRecord record)
        {
            if (record == null) return;

            lock (_lock)
            {
                _cache.Insert(0, record);
                if (_cache.Count > MaxHistoryRecords)
                {
                    _cache = _cache.Take(MaxHistoryRecords).ToList();
                }
                // Saving while still holding the lock keeps file writes in the same order as
                // changes to the list.
                SaveToDisk();
            }

            // Raised outside the lock so handlers do not hold it while they run; any exception a
            // handler throws is swallowed and never reaches the caller.
            try { HistoryChanged?.Invoke(); } catch { }
        }

        public void ClearHistory()
        {
            lock (_lock)
            {
                _cache.Clear();
                SaveToDisk();
            }

            try { HistoryChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Starts from an empty list, so a missing or unreadable file leaves the history empty. If
        /// only the temporary file exists, as after a stop between the write and the move in
        /// SaveToDisk, it is moved into place first.
        /// </summary>
        private void LoadFromDisk()
        {
            lock (_lock)
            {
                _cache = new List<OptimizationHistoryRecord>();

                if (!File.Exists(_storageFilePath))
                {
                    string tempFile = _storageFilePath + ".tmp";
                    if (File.Exists(tempFile))
                    {
                        try { File.Move(tempFile, _storageFilePath, overwrite: true); }
                        catch { }
                    }

                    if (!File.Exists(_storageFilePath))
                        return;
                }

                try
                {
                    string json = File.ReadAllText(_storageFilePath);
                    // A file holding JSON null keeps the empty list. A parse failure is logged and
                    // also leaves the list empty, and the next save then replaces the file with
                    // only the new records.
                    var records = JsonSerializer.Deserialize<List<OptimizationHistoryRecord>>(json);
                    if (records != null)
                        _cache = records;
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to read optimization history: " + ex.Message, "LoadFromDisk");
                }
            }
        }

        /// <summary>
        /// Callers must hold _lock. The full JSON goes to a side file that is then moved over the
        /// real one, so a failed write leaves the previous file in place.
        /// </summary>
        private void SaveToDisk()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_cache, options);

                string tempFile = _storageFilePath + ".tmp";
                File.WriteAllText(tempFile, json);
                File.Move(tempFile, _storageFilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save optimization history: " + ex.Message, "SaveToDisk");
            }
        }
    }
}
