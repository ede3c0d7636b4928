using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using Stitchwork.GUI;

namespace Stitchwork.Watchers
{
    /// <summary>
    /// Watches Stitchwork.cfg so an edit made while the game runs takes
    /// effect: the values are read again and the change is logged, with what
    /// it does now and what it waits for together.
    /// </summary>
    public sealed class ConfigFileWatcher : IDisposable
    {
        /// <summary>
        /// Long enough for the editor to finish writing before the file is
        /// read.
        /// </summary>
        private const long QuietMs = 300;

        private readonly ConfigFile _config;
        private readonly DirectoryWatcher _watcher;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _gate = new object();
        private long _lastEventMs = -1;

        public ConfigFileWatcher(ConfigFile config)
        {
            _config = config;
            _watcher = new DirectoryWatcher
            {
                Path                  = System.IO.Path.GetDirectoryName(config.ConfigFilePath),
                Filter                = System.IO.Path.GetFileName(config.ConfigFilePath),
                IncludeSubdirectories = false,
                NotifyFilter          = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.FileName
            };
            // Editors that save through a temporary file and a rename raise Created or Renamed
            // instead of Changed. An Error also schedules a read, since events may have been lost.
            _watcher.Changed += (_, _) => Mark();
            _watcher.Created += (_, _) => Mark();
            _watcher.Renamed += (_, _) => Mark();
            _watcher.Error   += (_, _) => Mark();
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>Settings read at launch and never again — an edit here is logged as waiting for the next launch.</summary>
        private static readonly HashSet<string> AtLaunch = new()
        {
            "Performance/IncrementalGCTimeSliceMs",
            "Performance/HeapReserveMB",
            "Performance/AutoEnableIncrementalGC",
            "Paths/WorkingRootPath",
        };

        /// <summary>Reads the file once it has been quiet a while.</summary>
        public void Tick()
        {
            lock (_gate)
            {
                // Nothing happens until an event has come and then 300 ms have passed with no
                // further one, because each event restarts the wait. Example: events at 1000 and
                // 1150 ms mean the read happens at the first Tick at or after 1450 ms.
                if (_lastEventMs < 0 || _clock.ElapsedMilliseconds - _lastEventMs < QuietMs)
                    return;
                // This is cleared before the read. An event that lands during Reload therefore
                // marks again and brings another read.
                _lastEventMs = -1;
            }

            // A file that is missing at this moment is not read. When it reappears, that raises a
            // new event.
            if (!System.IO.File.Exists(_config.ConfigFilePath))
                return;

            // Reload() writes through SettingChanged, and each of those would
            // otherwise rewrite the file that was just read.
            bool wasSaving = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            var changed = new List<ConfigDefinition>();
            void Record(object sender, SettingChangedEventArgs e) => changed.Add(e.ChangedSetting.Definition);
            // This collects each definition that Reload reports through SettingChanged, so the log
            // and the toast name those settings.
            _config.SettingChanged += Record;
            try
            {
                _config.Reload();
            }
            catch (System.IO.IOException e)
            {
                // The editor still has it locked; the file event already queued
                // is lost with this attempt, so look again shortly.
                Plugin.Logger.LogDebug($"[Config] Stitchwork.cfg is busy ({e.Message}); reading it again shortly");
                Mark();
                return;
            }
            finally
            {
                _config.SettingChanged -= Record;
                // This is restored whether Reload succeeded or threw.
                _config.SaveOnConfigSet = wasSaving;
            }

            if (changed.Count == 0)
                return;

            List<string> keys      = changed.ConvertAll(d => d.Key);
            // Only changed settings listed in AtLaunch are named as waiting. Matching is by
            // Section/Key, but the list it builds holds bare keys.
            List<string> atNextRun = changed.FindAll(d => AtLaunch.Contains($"{d.Section}/{d.Key}")).ConvertAll(d => d.Key);
            Plugin.Logger.LogInfo($"[Config] Stitchwork.cfg changed on disk: {changed.Count} setting(s) read again " +
                                  $"({string.Join(", ", changed.ConvertAll(d => $"{d.Section}/{d.Key}"))})" +
                                  (atNextRun.Count > 0 ? $"; at the next launch: {string.Join(", ", atNextRun)}" : ""));
            ReloadToast.ShowSettingsReloaded(keys, atNextRun);
        }

        private void Mark()
        {
            lock (_gate)
                _lastEventMs = _clock.ElapsedMilliseconds;
        }

        public void Dispose()
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
        }
    }
}
