/*
 * Keeps the AI settings as indented JSON in the user's local application data folder. Load returns
 * empty settings when no file exists, and Save creates the folder before writing.
 */
using System;
using System.IO;
using System.Text;
using alvivel.ai.Models;
using Newtonsoft.Json;

namespace alvivel.ai.Services
{
    /// <summary>
    /// Reads and writes the AI settings as JSON in
    /// LocalApplicationData/AlviVel/ObdaNor/ai-settings.json.
    /// </summary>
    public static class AIConfigService
    {
        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlviVel", "ObdaNor", "ai-settings.json");

        /// <summary>The saved settings, or empty ones when nothing has been saved yet.</summary>
        public static AIConfiguration Load()
        {
            string path = SettingsPath;
            if (!File.Exists(path))
                return new AIConfiguration();

            // A file holding only the JSON literal null deserializes to null, so the next line
            // falls back to empty settings.
            var cfg = JsonConvert.DeserializeObject<AIConfiguration>(File.ReadAllText(path, Encoding.UTF8));
            return cfg ?? new AIConfiguration();
        }

        public static void Save(AIConfiguration cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));

            string path = SettingsPath;
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, JsonConvert.SerializeObject(cfg, Formatting.Indented), new UTF8Encoding(false));
        }
    }
}
