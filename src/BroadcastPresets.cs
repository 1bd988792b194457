/*
 * Broadcast settings kept as JSON under the roaming application-data folder. Load returns defaults
 * when the file is missing, unreadable or null, and replaces any unknown codec. Save writes the
 * current values and logs failures instead of throwing. ToJs gives the page a separate,
 * lower-case-keyed view.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ZenneTro
{
    /// Настройки эфира, запомненные на этом ПК.
    public sealed class BroadcastPresets
    {
        public const string CodecVp9 = "vp9", CodecH264 = "h264";

        /// Пользователь хотя бы раз сохранял настройки.
        public bool Configured { get; set; }
        public bool Hq { get; set; }
        public string Codec { get; set; } = CodecVp9;

        static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "ZenneTro", "broadcast.json");

        public static BroadcastPresets Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var p = JsonSerializer.Deserialize<BroadcastPresets>(File.ReadAllText(FilePath));
                    if (p != null)
                    {
                        // Any value other than the two constants, including null, becomes VP9; for
                        // example "av1" loads as "vp9".
                        if (p.Codec != CodecVp9 && p.Codec != CodecH264)
                            p.Codec = CodecVp9;
                        return p;
                    }
                }
            }
            catch (Exception e) { Logger.Warn("BroadcastPresets.Load: " + e.Message); }
            // Defaults are not configured, HQ off and VP9.
            return new BroadcastPresets();
        }

        public void Save()
        {
            try
            {
                // Creates the ZenneTro folder first, because WriteAllText does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
            }
            catch (Exception e) { Logger.Warn("BroadcastPresets.Save: " + e.Message); }
        }

        /// Настройки в виде JSON для страницы.
        public string ToJs() => JsonSerializer.Serialize(new { configured = Configured, hq = Hq, codec = Codec });
    }
}
