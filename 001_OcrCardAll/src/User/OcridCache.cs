/*
 * Keeps a case-insensitive set of OCR ids known to the SQLite store so that repeated lookups avoid
 * the database. EnsureReady loads every id once under a lock and then raises the ready flag. Until
 * that happens, Contains and FilterExisting ask the database for each id and cache only the hits.
 * Mark adds ids after the load, and Reset empties the set and lowers the flag so the next
 * EnsureReady reloads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace OcrCardAll.User
{
    public static class OcridCache
    {

        private static readonly HashSet<string> _set =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();
        /// <summary>
        /// The flag is 0 until a full load succeeds and 1 afterwards; Reset and a failed load set
        /// it back to 0.
        /// </summary>
        private static int _ready = 0;

        public static bool IsReady => Volatile.Read(ref _ready) == 1;

        public static void EnsureReady()
        {
            // The flag is set only once the load has finished, under the lock; until then lookups
            // query the database and a second caller waits for the first load.
            if (IsReady) return;
            try
            {
                lock (_lock)
                {
                    if (IsReady) return;
                    var all = SQLiteCalss.GetAllOcrids();
                    _set.Clear();
                    foreach (var s in all)
                        if (!string.IsNullOrEmpty(s)) _set.Add(s);
                    Interlocked.Exchange(ref _ready, 1);
                }
            }
            catch (Exception ex)
            {
                // A failed load keeps lookups on the database and lets a later EnsureReady retry;
                // the set may hold part of the load.
                Interlocked.Exchange(ref _ready, 0);
                MainClass.WriteLog(MainClass.GetErrLog("OcridCache 预热失败", ex));
            }
        }
        public static bool Contains(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return false;
            if (IsReady)
            {
                lock (_lock) return _set.Contains(ocrid);
            }
            try
            {
                bool r = SQLiteCalss.IsOcridExists(ocrid);
                // Only hits are cached, so a miss queries the database again on the next call.
                if (r) lock (_lock) _set.Add(ocrid);
                return r;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[OcridCache] 查询 " + ocrid + " 失败: " + ex.Message);
                return false;
            }
        }
        public static void Mark(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return;
            lock (_lock) _set.Add(ocrid);
        }

        public static HashSet<string> FilterExisting(IEnumerable<string> ocrids)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ocrids == null) return result;
            if (IsReady)
            {
                lock (_lock)
                {
                    foreach (var s in ocrids)
                        if (!string.IsNullOrEmpty(s) && _set.Contains(s))
                            result.Add(s);
                }
                return result;
            }
            // Without a loaded set, this falls back to one database query per id through Contains.
            foreach (var s in ocrids) if (Contains(s)) result.Add(s);
            return result;
        }

        /// <summary>
        /// Empties the set but leaves the ready flag raised, so until Mark or Reset every Contains
        /// answers false without asking the database.
        /// </summary>
        public static void Clear()
        {
            lock (_lock) _set.Clear();
        }

        /// <summary> 让下次 EnsureReady 重建，用于切换数据库后强制 </summary>
        public static void Reset()
        {
            lock (_lock) _set.Clear();
            Interlocked.Exchange(ref _ready, 0);
        }
    }
}
