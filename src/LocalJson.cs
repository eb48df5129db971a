/*
 * Reads and writes objects as JSON files in a per-user application-data folder. Load hands back a
 * fresh default object whenever the file is missing, unreadable, or not of the requested type.
 * Save serializes to a temporary sibling file, then swaps it in over the old one, and reports any
 * failure as false with the exception message.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace MEPFilterManager
{
    internal static class LocalJson
    {
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanmeTo");

        /// <summary>
        /// Never throws, so callers cannot tell a missing file from a corrupt one; both yield new
        /// T().
        /// </summary>
        public static T Load<T>(string fileName) where T : class, new()
        {
            try
            {
                string path = Path.Combine(Folder, fileName);
                if (!File.Exists(path))
                    return new T();

                using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // An unreadable cache file just yields a fresh object; these files are safe to recreate.
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T ?? new T();
            }
            catch (Exception)
            {
                return new T();
            }
        }

        public static bool Save<T>(string fileName, T value, out string error) where T : class
        {
            error = "";
            string tempPath = null;
            try
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, fileName);
                // For "x.json" the temp file is "x.json.tmp", so the old file stays intact until
                // serialization finishes.
                tempPath = path + ".tmp";

                using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                }

                // Replace the old file with the completed temp file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tempPath, path);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Cleanup is best effort, and its own failure is swallowed so the original error
                // message survives.
                try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception) { }
                return false;
            }
        }
    }
}
