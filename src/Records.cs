/*
 * Keeps each hero's best wave, keyed by the hero's Guid, in a tab-separated text file under
 * Unity's persistentDataPath. Note loads the whole file and raises the best of every party hero
 * who beat it. It writes the file back, builds one summary line per hero and keeps the result as
 * Last for the results screen. Best reads the file again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WaveDefense
{
    /// <summary>
    /// Wave Defense's own records, one per hero rather than per save, in its own file.
    /// </summary>
    public static class Records
    {
        public const string FileName = "WaveDefenseRecords.txt";

        public sealed class Hero { public string Guid, Name; }
        public sealed class Result
        {
            public int Wave, Killed;
            /// <summary>The caller's own words for how the run ended.</summary>
            public string Why;
            public readonly List<string> Lines = new List<string>();
        }

        public static Result Last { get; private set; }


        public static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// Characters with no Guid are left out, because the Guid is the record's key.
        /// </summary>
        internal static List<Hero> Party() => NetworkingManager.Instance.MyPartyCharacters
            .Where(c => c != null && !string.IsNullOrEmpty(c.Guid))
            .Select(c => new Hero { Guid = c.Guid, Name = c.CharacterName })
            .ToList();

        public static int Best(string guid)
        {
            // Returns 0 for a null Guid, for an unknown hero, or when the file doesn't exist.
            return guid != null && Load().TryGetValue(guid, out var r) ? r.Key : 0;
        }


        internal static Result Note(int wave, int killed, string why, List<Hero> heroes)
        {
            var result = new Result { Wave = wave, Killed = killed, Why = why };
            var all = Load();

            foreach (var h in heroes ?? new List<Hero>())
            {
                var best = all.TryGetValue(h.Guid, out var r) ? r.Key : 0;

                // Only a strictly higher wave replaces the record; with a best of 7, reaching wave
                // 7 keeps the old entry and reports "best wave 7".
                if (wave > best)
                {
                    all[h.Guid] = new KeyValuePair<int, string>(wave, h.Name);
                    result.Lines.Add(best > 0 ? $"{h.Name}: wave {wave}, a new best (was {best})" : $"{h.Name}: wave {wave}, a first record");
                }
                else
                {
                    result.Lines.Add($"{h.Name}: best wave {best}");
                }
            }

            // Losing the file doesn't cost the run, only the record of it.
            try { Save(all); }
            catch (Exception e) { Plugin.ModLog.LogWarning($"Wave Defense: couldn't save the records ({FilePath}): {e.Message}"); }

            Plugin.ModLog.LogInfo($"Wave Defense: records: {string.Join("; ", result.Lines)}");
            // Last is set even when saving failed, so the results still show this run.
            return Last = result;
        }


        private static Dictionary<string, KeyValuePair<int, string>> Load()
        {
            var all = new Dictionary<string, KeyValuePair<int, string>>();

            if (!File.Exists(FilePath)) return all;

            foreach (var row in File.ReadAllLines(FilePath))
            {
                var cols = row.Split('\t');

                // Malformed rows are skipped, a later row for the same Guid overwrites an earlier
                // one, and a missing name column gives an empty name.
                if (cols.Length < 2 || cols[0].Length == 0 || !int.TryParse(cols[1], out var wave)) continue;

                all[cols[0]] = new KeyValuePair<int, string>(wave, cols.Length > 2 ? cols[2] : "");
            }

            return all;
        }

        private static void Save(Dictionary<string, KeyValuePair<int, string>> all)
        {
            // Rows are sorted by descending wave; tabs and newlines in names become spaces so
            // every record stays one row of three columns.
            var rows = all.OrderByDescending(e => e.Value.Key)
                .Select(e => $"{e.Key}\t{e.Value.Key}\t{e.Value.Value.Replace('\t', ' ').Replace('\n', ' ')}");

            File.WriteAllLines(FilePath, rows);
        }
    }
}
