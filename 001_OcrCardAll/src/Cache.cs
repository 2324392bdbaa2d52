/*
 * Keeps two process-wide in-memory caches in static dictionaries: one maps keys to strings and the
 * other maps keys to string lists. Callers store fetched text under fixed keys, such as the menu
 * JSON, and read it back instead of asking the server again. Each keyed method checks for the key
 * before touching a dictionary, so reading a missing key gives a default value instead of an
 * exception. Writes either ignore or overwrite an existing entry, depending on the method. Nothing
 * expires: entries stay until Delkey or Clear removes them or the process ends.
 */
using System;
using System.Collections.Generic;
using OcrCardAll.User;

namespace OcrCardAll
{
    class Cache
    {
        /// <summary>
        /// String entries shared by the whole process; AddCache, UpdateContent, GetCache and Delkey
        /// all work on this one instance.
        /// </summary>
        public static Dictionary<string, string> CacheDictionary = new Dictionary<string, string>();
        /// <summary>
        /// List entries; only UpdateList, GetCacheList, ExsitsList and Clear touch this dictionary,
        /// and Delkey leaves it alone.
        /// </summary>
        public static Dictionary<string, List<string>> CacheList = new Dictionary<string, List<string>>();
        /// <summary>
        /// 添加String 缓存，不可重复，key必须唯一
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// 一般用于长期不需要更新的缓存
        public static void AddCache(string key, string value)
        {
            // Only a WebException is caught and logged here; any other exception reaches the
            // caller, for example ArgumentNullException for a null key.
            try
            {
                // Because of this early return, AddCache with a new value for an existing key
                // keeps the old value; UpdateContent is the method that replaces it.
                if (Exsits(key))
                {
                    //不可重复，缓存已经存在，返回；
                    return;
                }
                CacheDictionary.Add(key, value);
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog(key, e));
            }
        }

        /// <summary>
        /// 写入，更新 String 缓存，如果key不存在则写入
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// 一般用于需要经常更新的缓存
        public static void UpdateContent(string key, string value)
        {
            try
            {
                // Upsert: an existing key is overwritten in place and a new key is added, so
                // GetCache returns the value from the last call.
                if (Exsits(key))
                {
                    CacheDictionary[key] = value;
                }
                else
                {
                    CacheDictionary.Add(key, value);
                }
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog(key, e));
            }
        }
        /// <summary>
        /// 写入，更新 List 缓存，如果key不存在则写入
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void UpdateList(string key, List<string> value)
        {
            try
            {
                // The list object passed in is stored as is, not copied, so later changes the
                // caller makes to it show up in the cache.
                if (ExsitsList(key))
                {
                    CacheList[key] = value;
                }
                else
                {
                    CacheList.Add(key, value);
                }
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog(key, e));
            }
        }

        /// <summary>
        /// 得到 String 缓存的值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetCache(string key)
        {
            // A missing key gives an empty string, so callers cannot tell an absent entry from one
            // stored as empty; CaiDuanObject treats both as a reason to fetch again.
            string cacheValue = "";
            try
            {
                if (Exsits(key))
                {
                    cacheValue = CacheDictionary[key];
                }
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog(key, e));
            }
            return cacheValue;
        }
        /// <summary>
        /// 得到 List 缓存的值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static List<string> GetCacheList(string key)
        {
            // A missing key gives a fresh empty list, while a hit returns the cached list object
            // itself, so adding to or clearing the result changes the cached entry.
            List<string> cacheValue = new List<string>();
            try
            {
                if (ExsitsList(key))
                {
                    cacheValue = CacheList[key];
                }
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog(key, e));
            }
            return cacheValue;
        }
        /// <summary>
        /// 判断在缓存库是否存在某项key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool Exsits(string key)
        {
            // A null key makes ContainsKey throw ArgumentNullException.
            return CacheDictionary.ContainsKey(key);
        }
        /// <summary>
        /// 判断在缓存库是否存在某项key  List
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool ExsitsList(string key)
        {
            return CacheList.ContainsKey(key);
        }
        /// <summary>
        /// 移除某项key对应的value String
        /// </summary>
        /// <param name="key"></param>
        
        public static void Delkey(string key)
        {
            try
            {
                // Removes from the string cache only; a list entry under the same key stays.
                if (Exsits(key))
                {
                    CacheDictionary.Remove(key);
                }
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog(key, e));
            }
        }
        /// <summary>
        /// 清空缓存库所有 String
        /// </summary>
        public static void Clear()
        {
            try
            {
                // Empties both caches at once, unlike Delkey.
                CacheDictionary.Clear();
                CacheList.Clear();
            }
            catch (System.Net.WebException e)
            {
                MainClass.WriteLog(MainClass.GetErrLog("Clear:", e));
            }
        }
    }
}
