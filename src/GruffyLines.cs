using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace GruffyAICompanion
{
    // Loads speech lines from gruffy_speech.json (next to the DLL) with a copy
    // embedded in the plugin as a fallback. Edit the file to change Gruffy's
    // voice.
    internal static class GruffyLines
    {
        /// <summary>
        /// Looked up beside the DLL first, then as the embedded resource "GruffyAICompanion." plus
        /// this name, so the resource must be named the same way.
        /// </summary>
        private const string FileName = "gruffy_speech.json";

        private static readonly Dictionary<SpeechType, List<string>> Lines =
            new Dictionary<SpeechType, List<string>>();

        // Last line picked per category, so repeated speech doesn't repeat itself.
        private static readonly Dictionary<SpeechType, int> LastPicked =
            new Dictionary<SpeechType, int>();

        private static readonly Random Rng = new Random();

        // Blend tables: a line is sometimes borrowed from a neighbouring
        // category. Weights are per-draw probabilities; the remainder draws
        // the context's own category.
        private static readonly Dictionary<SpeechType, (SpeechType, float)[]> Blends =
            new Dictionary<SpeechType, (SpeechType, float)[]>
            {
                // Each table's weights add up to 1. For Idle, a roll of 0.5 minus 0.6 drops below
                // zero and draws Haunted. A roll of 0.7 gives 0.1, then -0.3, and draws Idle.
                [SpeechType.Idle] = new[] { (SpeechType.Haunted, 0.6f), (SpeechType.Idle, 0.4f) },
                [SpeechType.PickUp] = new[] { (SpeechType.ItemSpotted, 0.4f), (SpeechType.CarryingFragile, 0.35f), (SpeechType.PickUp, 0.25f) },
                [SpeechType.CartDrop] = new[] { (SpeechType.Extraction, 0.7f), (SpeechType.CartDrop, 0.3f) },
                [SpeechType.Rescue] = new[] { (SpeechType.TeammateDanger, 0.6f), (SpeechType.Rescue, 0.4f) },
                [SpeechType.Death] = new[] { (SpeechType.LowHealth, 0.6f), (SpeechType.Death, 0.4f) },
            };

        internal static void Load(string pluginDirectory)
        {
            string json = null;
            string source = null;

            // File next to the DLL wins, so the mod can be DLL-only or DLL+JSON.
            try
            {
                string path = string.IsNullOrEmpty(pluginDirectory) ? null : Path.Combine(pluginDirectory, FileName);
                if (path != null && File.Exists(path))
                {
                    json = File.ReadAllText(path);
                    source = path;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't read {FileName} next to the DLL: {e.Message}. Using built-in lines.");
            }

            // Embedded copy as fallback.
            if (json == null)
            {
                using (Stream stream = typeof(GruffyLines).Assembly.GetManifestResourceStream("GruffyAICompanion." + FileName))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            json = reader.ReadToEnd();
                            source = "built-in lines";
                        }
                    }
                }
            }

            // Cleared before the null check, so with no source every category stays empty and Pick
            // returns null. A file beside the DLL that fails to parse falls back to the embedded copy.
            Lines.Clear();
            if (json == null)
            {
                Plugin.Log.LogError("No speech lines found. Gruffy will be the strong silent type.");
                return;
            }

            try
            {
                Dictionary<string, List<string>> parsed = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json);
                foreach (KeyValuePair<string, List<string>> entry in parsed)
                {
                    // Category names match the enum ignoring case. Blank and whitespace-only lines
                    // are dropped, so a category holding only blanks ends up empty.
                    if (Enum.TryParse(entry.Key, true, out SpeechType type) && entry.Value != null)
                        Lines[type] = entry.Value.FindAll(l => !string.IsNullOrWhiteSpace(l));
                    else
                        Plugin.Log.LogWarning($"Unknown speech category '{entry.Key}' in {source}; ignoring it.");
                }
                Plugin.Log.LogInfo($"Loaded Gruffy's lines from {source} ({Lines.Count} categories).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to parse {source}: {e.Message}");
                if (source != "built-in lines") Load(null);
            }
        }

        // Returns a line, sometimes borrowed from a blend category.
        internal static string PickBlended(SpeechType type)
        {
            if (Blends.TryGetValue(type, out (SpeechType, float)[] blend))
            {
                float roll = (float)Rng.NextDouble();
                foreach ((SpeechType category, float weight) in blend)
                {
                    roll -= weight;
                    if (roll <= 0f)
                    {
                        string line = Pick(category);
                        if (!string.IsNullOrEmpty(line))
                            return line;
                        break; // empty blend category: just use the own one
                    }
                }
            }
            // Reached when the type has no blend table, when the drawn blend category is empty, or
            // when float rounding leaves the roll above zero after the last weight.
            return Pick(type);
        }

        internal static string Pick(SpeechType type)
        {
            // Null for an unknown or empty category, so callers must cope with silence.
            if (!Lines.TryGetValue(type, out List<string> list) || list.Count == 0) return null;

            int pick = Rng.Next(list.Count);
            // Next(count - 1) adds an offset from 1 to count - 1, so the result never equals the
            // last pick. With 4 lines and 2 picked twice in a row, the result is 3, 0 or 1.
            if (list.Count > 1 && LastPicked.TryGetValue(type, out int last) && last == pick)
                pick = (pick + 1 + Rng.Next(list.Count - 1)) % list.Count; // avoid immediate repeat
            LastPicked[type] = pick;
            return list[pick];
        }
    }
}
