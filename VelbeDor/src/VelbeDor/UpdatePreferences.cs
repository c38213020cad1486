/*
 * Stores two updater settings as a small JSON file under local application data: whether automatic
 * checks are on and when the last verified automatic check happened. Every member reads the file
 * again rather than caching it. Read falls back to defaults when the file is missing, larger than
 * 4096 bytes or unreadable. Write saves through a temporary file that is then moved over the real
 * one.
 */
using System;
using System.IO;
using System.Text.Json;

namespace VelbeDor;

internal static class UpdatePreferences
{
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DRARELOR", "BRINOREX MAX", "updater-settings.json");

    internal static bool AutomaticChecksEnabled => Read().AutomaticChecksEnabled;

    internal static bool ShouldRunAutomaticCheck()
    {
        var state = Read();
        // With the default MinValue timestamp the check is due at once; otherwise 24 hours must
        // have passed since the last recorded one.
        return state.AutomaticChecksEnabled &&
               DateTimeOffset.UtcNow - state.LastVerifiedAutomaticCheckUtc >= TimeSpan.FromHours(24);
    }

    internal static void RecordVerifiedAutomaticCheck()
    {
        var state = Read();
        state.LastVerifiedAutomaticCheckUtc = DateTimeOffset.UtcNow;
        Write(state);
    }

    internal static void SetAutomaticChecksEnabled(bool enabled)
    {
        var state = Read();
        state.AutomaticChecksEnabled = enabled;
        // Turning checks back on clears the timestamp, so the next ShouldRunAutomaticCheck returns
        // true immediately.
        if (enabled) state.LastVerifiedAutomaticCheckUtc = DateTimeOffset.MinValue;
        Write(state);
    }

    private static State Read()
    {
        try
        {
            var file = SettingsFile;
            if (!File.Exists(file) || new FileInfo(file).Length > 4096) return new State();
            return JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new State();
        }
        catch (Exception)
        {
            return new State();
        }
    }

    private static void Write(State value)
    {
        var file = SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value));
            // Overwrites the existing settings file in one move, so a failed write leaves the old
            // file in place.
            File.Move(temporary, file, true);
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } }
    }

    internal sealed class State
    {
        /// <summary>
        /// Defaults mean checks are on and no check has been recorded yet.
        /// </summary>
        public bool AutomaticChecksEnabled { get; set; } = true;
        public DateTimeOffset LastVerifiedAutomaticCheckUtc { get; set; } = DateTimeOffset.MinValue;
    }
}
