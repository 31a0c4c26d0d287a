/*
 * Loads user-written economy event definitions from JSON files into the shared static CustomEvents
 * list. The files live in a CustomEvents folder under the BepInEx config directory.
 * CustomEconomyData is the shape Newtonsoft.Json fills for each entry. LoadCustomEvents creates
 * the folder if absent, reads each top-level .json file as an array of entries, keeps the entries
 * that have an id, and logs the totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using BepInEx;

namespace REPOConomyMod
{
    /// <summary>
    /// Newtonsoft matches these field names to JSON keys. Keys missing from a file leave the
    /// defaults, so min and max become 0, useDelta becomes false, and color stays null.
    /// </summary>
    [Serializable]
    public class CustomEconomyData
    {
        public string id;
        public string name_en;
        public string name_ru;
        public string name_ko;
        public string desc_en;
        public string desc_ru;
        public string desc_ko;
        public float[] color;
        public float min;
        public float max;
        public bool useDelta;
    }

    public static class CustomEconomyLoader
    {
        /// <summary>
        /// Nothing here clears or de-duplicates this list, so each LoadCustomEvents call appends
        /// every valid entry again, including repeated ids.
        /// </summary>
        public static List<CustomEconomyData> CustomEvents = new List<CustomEconomyData>();

        public static void LoadCustomEvents()
        {
            string path = Path.Combine(Paths.ConfigPath, "CustomEvents");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                REPOConomyPlugin.Logger.LogInfo($"[REPOConomy] Created folder for custom events: {path}");
            }

            // Only files directly inside the folder are read, and subfolders are ignored.
            String[] files = Directory.GetFiles(path, "*.json", SearchOption.TopDirectoryOnly);
            int loadedCount = 0;
            int failedCount = 0;

            foreach (String file in files)
            {
                try
                {
                    string jsonContent = File.ReadAllText(file);
                    // Each file must hold a JSON array. A single object or malformed text throws
                    // here, and the whole file counts as one failure.
                    List<CustomEconomyData> eventsInFile = JsonConvert.DeserializeObject<List<CustomEconomyData>>(jsonContent);

                    // Text that deserializes to null, such as the literal null, counts as one
                    // failure.
                    if (eventsInFile != null)
                    {
                        foreach (var evt in eventsInFile)
                        {
                            // For example, a file with three entries where one lacks an id adds
                            // two events, giving loadedCount 2 and failedCount 1.
                            if (!string.IsNullOrEmpty(evt.id))
                            {
                                CustomEvents.Add(evt);
                                REPOConomyPlugin.Logger.LogInfo($"[REPOConomy] Loaded custom event: {evt.name_en} ({file})");
                                loadedCount++;
                            }
                            else
                            {
                                REPOConomyPlugin.Logger.LogWarning($"[REPOConomy] Invalid custom event in file: {file} (missing ID)");
                                failedCount++;
                            }
                        }
                    }
                    else
                    {
                        REPOConomyPlugin.Logger.LogWarning($"[REPOConomy] JSON file does not contain a valid event list: {file}");
                        failedCount++;
                    }
                }
                catch (Exception ex)
                {
                    REPOConomyPlugin.Logger.LogWarning($"[REPOConomy] Failed to load custom event from {file}: {ex.Message}");
                    failedCount++;
                }
            }

            REPOConomyPlugin.Logger.LogInfo($"[REPOConomy] Loaded {loadedCount} custom events. Failed: {failedCount}");
        }
    }
}
