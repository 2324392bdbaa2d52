/*
 * Keeps a process-wide map from ocrid to a local file path, and saves it as tab-separated lines in
 * _index.txt under the json directory. Remove, Contains, GetLocalPath and Mark each call
 * EnsureReady first, which loads the index from disk once under the shared lock. A lookup counts
 * as a hit only while the recorded file still exists on disk. Mark appends a line instead of
 * rewriting the file, so the index can hold duplicates, and loading keeps the last one. Reset
 * swaps in an empty map and deletes the index.
 */
using System;
using System.IO;
using System.Text;

namespace OcrCardAll.User {
  /// <summary>
  /// 表示"图片已落盘映射"缓存:记录 ocrid → 本地路径.
  /// 判断"文件是否存在"时先查这个缓存,命中且磁盘文件仍在则用记录里的路径.
  /// 映射在内存之外落地到 jmocrfile\json 下的 _index.txt,避免重启后丢失.
  /// </summary>
  public static class LocalOcrFileCache {
    /// <summary>登记 + 查询 都共用这把锁.</summary>
    static readonly object _lock = new object();

    /// <summary>进程生命周期内保留的"文件名 → 本地路径"映射;查询时按 File.Exists 校验后才生效.</summary>
    static System.Collections.Generic.Dictionary<string, string>
      _map = null;

    /// <summary>映射落盘文件:jmocrfile\json\_index.txt,每行 "文件名<TAB>本地路径".</summary>
    static string _indexFile = null;

    /// <summary>是否已完成"从磁盘读索引→挂载进内存"这一初始化步骤.</summary>
    static bool _ready = false;

    /// <summary>返回 jmocrfile\json 目录(不存在则创建).</summary>
    public static string Dir {
      get {
        // Every read of Dir creates the folder if needed, but IndexFile caches its path after the
        // first read.
        var d = System.IO.Path.Combine(Data.JmOcrFile(), "json");
        Pic.CreateFolder(d);
        return d;
      }
    }

    public static void
      Remove(string ocrid) {
      if (string.IsNullOrEmpty(ocrid)) {
        return;
      }
      EnsureReady();
      lock (_lock) {
        // The in-memory entry and its lines in _index.txt are both removed.
        _map.Remove(ocrid);
        if (File.Exists(IndexFile)) {
          // Lines are matched case-insensitively, the same as the map's comparer, so ocrid "abc"
          // drops the line "ABC\tC:\x.jpg".
          File.WriteAllLines(IndexFile, Array.FindAll(File.ReadAllLines(IndexFile, Encoding.UTF8),
            l => !l.StartsWith(ocrid + "\t", StringComparison.OrdinalIgnoreCase)), Encoding.UTF8);
        }
      }
    }

    static string
      IndexFile {
      get {
        if (_indexFile == null) {
          _indexFile = System.IO.Path.Combine(Dir, "_index.txt");
        }
        return _indexFile;
      }
    }

    /// <summary>加载索引到内存.遇到文件缺失/空行/脏数据一律安静跳过,不抛异常.</summary>
    public static void
      EnsureReady() {
      // This unlocked check is the fast path; the second check inside the lock makes sure only one
      // thread builds the map.
      if (_ready) {
        return;
      }
      lock (_lock) {
        if (_ready) {
          return;
        }
        _map = new System.Collections.Generic.Dictionary<string, string>(
          System.StringComparer.OrdinalIgnoreCase);
        try {
          if (File.Exists(IndexFile)) {
            foreach (var line in File.ReadAllLines(IndexFile,
              Encoding.UTF8)) {
              if (string.IsNullOrWhiteSpace(line)) {
                continue;
              }

              // 第 1 个 TAB 作分隔符;本地路径里本身就带 : / \ (磁盘分区)且可能含空格,
              // 故不可再用空白当列分隔,只取第一个 TAB 两侧整段即可.
              var tab = line.IndexOf('\t');
              // A value of -1 means there is no tab, and 0 means the name is empty; both lines are
              // skipped.
              if (tab <= 0) {
                continue;
              }
              var name = line.Substring(0, tab).Trim();
              var local = line.Substring(tab + 1).Trim();
              if (name.Length == 0 || local.Length == 0) {
                continue;
              }

              // 同文件名多次登记时以"最后出现那条"为准,与 Mark 写内存时一致.
              _map[name] = local;
            }
          }
        } catch (Exception ex) {
          // Entries read before the failure stay in the map, and _ready is still set, so loading
          // is not retried.
          MainClass.WriteLog(MainClass.GetErrLog("LocalOcrFileCache 加载索引失败", ex));
        }
        _ready = true;
      }
    }

    /// <summary>判断该 ocrid 下是否已有真实存在的本地图片文件(索引命中且磁盘仍在).</summary>
    public static bool
      Contains(string ocrid) {
      if (string.IsNullOrEmpty(ocrid)) {
        return false;
      }
      EnsureReady();
      lock (_lock) {
        string path;
        if (_map.TryGetValue(ocrid, out path)) {
          // A stale entry stays in the map and only makes this return false.
          if (File.Exists(path)) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>取已落盘的本地文件绝对路径;未命中或磁盘已被清理则返回 null.</summary>
    public static string
      GetLocalPath(string ocrid) {
      if (string.IsNullOrEmpty(ocrid)) {
        return null;
      }
      EnsureReady();
      lock (_lock) {
        string path;
        if (_map.TryGetValue(ocrid, out path)) {
          if (File.Exists(path)) {
            return path;
          }
        }
      }
      return null;
    }

    /// <summary>登记 ocrid ↔ 本地路径 的映射:同时写内存 + 追加落盘索引.</summary>
    public static void
      Mark(string ocrid, string localPath) {
      if (string.IsNullOrEmpty(ocrid) || string.IsNullOrEmpty(localPath)) {
        return;
      }
      EnsureReady();
      lock (_lock) {
        // The map is updated before the append, so if the write fails, the mapping lasts only
        // until the process ends.
        _map[ocrid] = localPath;
        try {
          File.AppendAllText(IndexFile,
            ocrid + "\t" + localPath + Environment.NewLine, Encoding.UTF8);
        } catch (Exception e) {
          MainClass.WriteLog(MainClass.GetErrLog("LocalOcrFileCache.Mark 写入失败", e));
        }
      }
    }

    /// <summary>清空全部登记记录(含磁盘索引文件).</summary>
    public static void
      Reset() {
      lock (_lock) {
        _map = new System.Collections.Generic.Dictionary<string, string>(
          System.StringComparer.OrdinalIgnoreCase);
        try {
          if (File.Exists(IndexFile)) {
            File.Delete(IndexFile);
          }
        } catch {
          // ignore
        }
        // With _ready set, EnsureReady will not reload. If the delete failed, the old lines are
        // loaded again in the next process.
        _ready = true;
      }
    }
  }
}
