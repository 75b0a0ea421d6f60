using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MiteZo.Model;
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace MiteZo.Services
{
    /// <summary>
    /// Mutes the audio sessions of other applications on the output device while MiteZo plays media,
    /// and unmutes them again once playback stops, ends, fails or the application exits.
    ///
    /// A 2s sweep runs only while playback is in progress; whatever it muted is unmuted 1.5s after playback
    /// ends. Sessions that were already muted are left alone, and MiteZo's own session is never muted.
    /// Sessions that cannot be found at unmute time stay pending and are retried every 5s.
    /// </summary>
    public sealed class OtherAppAudioMuter : IOtherAppAudioMuter, IDisposable
    {
        private static readonly TimeSpan ReleaseDelay = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan PendingInterval = TimeSpan.FromSeconds(5);

        private readonly IMediaPlayerService _mediaPlayerService;
        private readonly ISettingsService _settingsService;
        private readonly ILogger<OtherAppAudioMuter> _logger;
        /// <summary>
        /// Compared with each session's process id so MiteZo's own audio is never muted.
        /// </summary>
        private readonly int _ownProcessId = Environment.ProcessId;
        /// <summary>
        /// Timer callbacks run on thread-pool threads alongside player events and Dispose. Every
        /// read or write of the sets, timers and flags happens under this lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keyed by endpoint as well as session, so the same application on two devices counts as
        /// two entries.
        /// </summary>
        private readonly HashSet<(string DeviceId, string SessionIdentifier)> _muted = new HashSet<(string, string)>();
        // Sessions that could not be unmuted yet because no matching audio session was found.
        // Retried on a timer until the session is found.
        private readonly HashSet<(string DeviceId, string SessionIdentifier)> _pending = new HashSet<(string, string)>();

        // The record of sessions this instance muted or still has pending, one line per
        // (endpoint device id, session identifier). Rewritten on every change and deleted when nothing is
        // outstanding. A crash or a hard kill skips OnProcessExit, so the next run reads this file in
        // Start() to unmute whatever was left behind.
        private readonly string _recordPath;
        private MediaPlayer? _player;
        private Timer? _sweepTimer;
        private Timer? _releaseTimer;
        private Timer? _pendingTimer;
        private bool _playing;
        private bool _started;
        private bool _disposed;

        public OtherAppAudioMuter(
            IMediaPlayerService mediaPlayerService,
            ISettingsService settingsService,
            ILogger<OtherAppAudioMuter> logger)
        {
            _mediaPlayerService = mediaPlayerService;
            _settingsService = settingsService;
            _logger = logger;
            // %LOCALAPPDATA%: live state of the current process, read back at the next startup
            // to undo whatever a crash left behind.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteZo");
            _recordPath = Path.Combine(directory, "muted-sessions.txt");
        }

        public void Start()
        {
            // Start runs at most once. After Dispose it does nothing.
            if (_started || _disposed) return;
            _started = true;

            // Undo whatever a previous run left muted on other applications before the player hook
            // below can start a new sweep.
            try
            {
                RestoreFromRecord();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "OtherAppAudioMuter: could not restore leftover mutes.");
            }

            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            _player = _mediaPlayerService.MediaPlayer;
            _player.Playing += OnPlaying;
            _player.EndReached += OnPlaybackEnded;
            _player.Stopped += OnPlaybackEnded;
            _player.EncounteredError += OnPlaybackEnded;
        }

        private void OnPlaying(object? sender, EventArgs e)
        {
            lock (_gate)
            {
                if (_disposed) return;
                _playing = true;
                // A resume (or a new track) cancels a pending unmute.
                _releaseTimer?.Dispose();
                _releaseTimer = null;
                // Only one sweep timer exists across resumes. A due time of zero mutes at once
                // instead of after the first 2s interval.
                _sweepTimer ??= new Timer(_ => Sweep(), null, TimeSpan.Zero, SweepInterval);
            }
        }

        private void OnPlaybackEnded(object? sender, EventArgs e)
        {
            // Stopped, EndReached and EncounteredError all mean "no longer playing".
            lock (_gate)
            {
                // End events that arrive when no playback is active are ignored, for example a
                // Stopped after Release has already run.
                if (_disposed || !_playing) return;
                // Each end event restarts the 1.5s delay. A Playing for the next track within that
                // window cancels it, so other apps are not briefly unmuted between tracks.
                _releaseTimer?.Dispose();
                // A callback already queued when a Playing disposed its timer finds another timer,
                // or none, and does nothing.
                Timer? timer = null;
                timer = _releaseTimer = new Timer(_ => { lock (_gate) { if (_releaseTimer == timer) Release(); } }, null, ReleaseDelay, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnProcessExit(object? sender, EventArgs e)
        {
            Release();
        }

        private void Release()
        {
            lock (_gate)
            {
                // Clearing _playing first makes any sweep already queued on the thread pool return
                // without muting.
                _playing = false;
                _releaseTimer?.Dispose();
                _releaseTimer = null;
                _sweepTimer?.Dispose();
                _sweepTimer = null;
                UnmuteAll();
            }
        }

        private void Sweep()
        {
            lock (_gate)
            {
                if (_disposed || !_playing) return;

                try
                {
                    if (!_settingsService.USettings.MuteOtherAppsWhilePresenting)
                    {
                        // Switching the setting off mid-playback restores the apps at once. If it
                        // is switched back on, the next sweep mutes them again.
                        if (_muted.Count > 0) UnmuteAll();
                        return;
                    }

                    using var enumerator = new MMDeviceEnumerator();
                    using MMDevice device = ResolveOutputDevice(enumerator);
                    if (device is null) return;

                    // The check is a device id mismatch, not a device count.
                    if (_muted.Any(m => m.DeviceId != device.ID))
                    {
                        // The output device changed while sessions were muted on the previous one:
                        // restore those first.
                        UnmuteAll();
                    }

                    device.AudioSessionManager.RefreshSessions();
                    SessionCollection sessions = device.AudioSessionManager.Sessions;
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        AudioSessionControl session = sessions[i];
                        uint processId = session.GetProcessID;
                        // The cast compares the process id as an int, matching the type of
                        // _ownProcessId.
                        if ((int)processId == _ownProcessId) continue; // never mute MiteZo

                        string identifier = session.GetSessionIdentifier;
                        // Sessions without an identifier cannot be keyed or recorded, so they are
                        // never muted.
                        if (string.IsNullOrEmpty(identifier)) continue;

                        var key = (device.ID, identifier);
                        if (_muted.Contains(key)) continue;

                        // Without this, the Mute check below would treat our own leftover mute as
                        // somebody else's, and it would never be undone.
                        if (_pending.Remove(key))
                        {
                            // Still muted from an earlier playback: take it back as ours without touching it.
                            _muted.Add(key);
                            WriteRecord();
                            continue;
                        }

                        if (session.SimpleAudioVolume.Mute) continue; // muted by somebody else; not ours to touch

                        session.SimpleAudioVolume.Mute = true;
                        _muted.Add(key);
                        // The record is written after every single mute, so a crash partway
                        // through a sweep still leaves a complete record.
                        WriteRecord();
                        _logger.LogInformation(
                            "OtherAppAudioMuter: muted {App} (process {Pid}) while MiteZo plays.",
                            AppName(identifier), processId);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "OtherAppAudioMuter: sweep failed.");
                }
            }
        }

        private void UnmuteAll()
        {
            // Caller holds _gate. When nothing is muted, the record and pending timer are left as
            // they are.
            if (_muted.Count == 0) return;

            var items = _muted.ToList();
            // Cleared before unmuting so a failure cannot leave an entry in both sets. Everything
            // that fails moves to _pending.
            _muted.Clear();
            try
            {
                // Sessions that cannot be found right now stay in _pending and are retried by RetryPending.
                List<(string DeviceId, string SessionIdentifier)> pending = UnmuteApps(items);
                foreach (var unmuted in items.Except(pending))
                    _logger.LogInformation("OtherAppAudioMuter: unmuted {App}.", AppName(unmuted.SessionIdentifier));
                foreach (var item in pending)
                {
                    _pending.Add(item);
                    _logger.LogInformation(
                        "OtherAppAudioMuter: {App} has no audio session right now, so it cannot be unmuted yet; it will be unmuted as soon as it plays sound.",
                        AppName(item.SessionIdentifier));
                }
            }
            catch (Exception exception)
            {
                foreach (var item in items) _pending.Add(item);
                _logger.LogWarning(exception, "OtherAppAudioMuter: unmute failed; will try again.");
            }
            finally
            {
                WriteRecord();
                UpdatePendingTimer();
            }
        }

        private void RetryPending()
        {
            lock (_gate)
            {
                // Unmuting is skipped while playing: those apps should stay silent. A sweep
                // reclaims any that reappear. The timer keeps ticking until playback stops.
                if (_disposed || _playing || _pending.Count == 0)
                {
                    UpdatePendingTimer();
                    return;
                }

                try
                {
                    var items = _pending.ToList();
                    List<(string DeviceId, string SessionIdentifier)> stillPending = UnmuteApps(items);
                    foreach (var done in items.Except(stillPending))
                    {
                        _pending.Remove(done);
                        _logger.LogInformation("OtherAppAudioMuter: unmuted {App} (it was still muted from an earlier playback).", AppName(done.SessionIdentifier));
                    }
                    // The record is rewritten only when at least one entry was resolved.
                    if (stillPending.Count != items.Count) WriteRecord();
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "OtherAppAudioMuter: retrying pending unmutes failed.");
                }
                UpdatePendingTimer();
            }
        }

        private void UpdatePendingTimer()
        {
            if (_pending.Count > 0 && !_disposed)
            {
                // The first retry comes 5s after pending entries appear, then every 5s until
                // _pending is empty.
                _pendingTimer ??= new Timer(_ => RetryPending(), null, PendingInterval, PendingInterval);
            }
            else
            {
                _pendingTimer?.Dispose();
                _pendingTimer = null;
            }
        }

        /// <summary>
        /// Un-mutes the given sessions on the endpoints they were muted on and returns
        /// the ones whose session or endpoint could not be found.
        /// </summary>
        private static List<(string DeviceId, string SessionIdentifier)> UnmuteApps(IReadOnlyCollection<(string DeviceId, string SessionIdentifier)> items)
        {
            var pending = new List<(string DeviceId, string SessionIdentifier)>();
            using var enumerator = new MMDeviceEnumerator();
            foreach (var group in items.GroupBy(i => i.DeviceId))
            {
                try
                {
                    using MMDevice device = enumerator.GetDevice(group.Key);
                    device.AudioSessionManager.RefreshSessions();
                    SessionCollection sessions = device.AudioSessionManager.Sessions;
                    var found = new HashSet<string>();
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        string sessionIdentifier = sessions[i].GetSessionIdentifier;
                        if (group.Any(item => item.SessionIdentifier == sessionIdentifier))
                        {
                            sessions[i].SimpleAudioVolume.Mute = false;
                            found.Add(sessionIdentifier);
                        }
                    }
                    pending.AddRange(group.Where(item => !found.Contains(item.SessionIdentifier)));
                }
                catch
                {
                    pending.AddRange(group);
                }
            }
            return pending;
        }

        private MMDevice? ResolveOutputDevice(MMDeviceEnumerator enumerator)
        {
            // The settings store the device by Description, not by id. With no match or a stale
            // id, the default multimedia render endpoint is used. The result is null when there is
            // none.
            UserSettings settings = _settingsService.USettings;
            AudioDeviceItem? item = _settingsService.AudioDevices
                .FirstOrDefault(d => d.Description == settings.SelectedAudioDevice);
            if (item != null && !string.IsNullOrWhiteSpace(item.DeviceId))
            {
                try { return enumerator.GetDevice(item.DeviceId); }
                catch { /* stale id: fall back to the system default */ }
            }
            try { return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "C:\path\App.exe|c:\path\App.exe%b{guid}" -&gt; "App". Falls back to a label for sessions
        /// that have no real executable (system sounds).
        /// </summary>
        internal static string AppName(string sessionIdentifier)
        {
            // An identifier without '|' is used whole as the path.
            int separator = sessionIdentifier.IndexOf('|');
            string executablePath = separator >= 0 ? sessionIdentifier.Substring(separator + 1) : sessionIdentifier;
            int guidStart = executablePath.IndexOf("%b", StringComparison.Ordinal);
            if (guidStart >= 0) executablePath = executablePath.Substring(0, guidStart);
            string name = Path.GetFileNameWithoutExtension(executablePath);
            return string.IsNullOrEmpty(name) || name == "#" ? "Windows sounds" : name;
        }

        /// <summary>One record line back into (endpoint device id, session identifier): a TAB separator,
        /// or the older "deviceId|sessionIdentifier|pid" layout.</summary>
        internal static (string DeviceId, string SessionIdentifier)? ParseRecordLine(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            int tab = line.IndexOf('\t');
            // The tab must be neither the first nor the last character, so both parts are
            // non-empty.
            if (tab > 0 && tab < line.Length - 1)
                return (line.Substring(0, tab), line.Substring(tab + 1));
            // Older layout: the device id ends at the first '|', and a trailing "|pid" is cut at
            // the last '|'. Example: "dev|C:\App.exe|c:\app.exe%b{g}|1234" gives ("dev",
            // "C:\App.exe|c:\app.exe%b{g}").
            string[] fields = line.Split('|', 2);
            if (fields.Length != 2 || fields[0].Length == 0 || fields[1].Length == 0) return null;
            int pidSeparator = fields[1].LastIndexOf('|');
            return (fields[0], pidSeparator > 0 ? fields[1].Substring(0, pidSeparator) : fields[1]);
        }

        /// <summary>Rewrite the record: every (endpoint, session) this instance is responsible for,
        /// muted or still pending. Deletes the file once nothing is outstanding.</summary>
        private void WriteRecord()
        {
            try
            {
                // Always written in the tab layout, so older lines are converted on the next
                // write. Caller holds _gate. A failed write is only logged; the in-memory sets
                // stay authoritative.
                var lines = _muted.Union(_pending).Select(m => m.DeviceId + "\t" + m.SessionIdentifier).ToList();
                if (lines.Count == 0)
                {
                    DeleteRecord();
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
                File.WriteAllLines(_recordPath, lines);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "OtherAppAudioMuter: could not write its record file.");
            }
        }

        private void DeleteRecord()
        {
            try
            {
                if (File.Exists(_recordPath)) File.Delete(_recordPath);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "OtherAppAudioMuter: could not delete its record file.");
            }
        }

        /// <summary>Unmute whatever an earlier run of this application left muted. Called once, from
        /// Start, before the player hook is attached.</summary>
        private void RestoreFromRecord()
        {
            if (!File.Exists(_recordPath)) return;

            // Read outside the lock. A read failure propagates to the catch in Start. Unparseable
            // lines are dropped and duplicates are merged.
            var recorded = File.ReadAllLines(_recordPath).Select(ParseRecordLine).Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
            lock (_gate)
            {
                if (recorded.Count > 0)
                {
                    _logger.LogWarning(
                        "OtherAppAudioMuter: restoring {Count} app(s) left muted by a previous run: {Apps}.",
                        recorded.Count, string.Join(", ", recorded.Select(i => AppName(i.SessionIdentifier))));
                    // Kept as pending, not as muted, so they are only ever unmuted.
                    foreach (var pending in recorded) _pending.Add(pending);
                    // RetryPending takes _gate again. Monitor locks are re-entrant, so this does
                    // not deadlock.
                    RetryPending();
                }
                // Rewrite the record from what is still outstanding, deleting it if nothing is.
                WriteRecord();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Unhooking before Release stops a late Playing from starting a new sweep after the
            // unmute.
            if (_player != null)
            {
                // Leave the shared media player clean for whatever reuses it later.
                _player.Playing -= OnPlaying;
                _player.EndReached -= OnPlaybackEnded;
                _player.Stopped -= OnPlaybackEnded;
                _player.EncounteredError -= OnPlaybackEnded;
            }
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;

            Release();
            lock (_gate)
            {
                _disposed = true;
                // Entries still pending stay in the record file, so the next Start retries them.
                _pendingTimer?.Dispose();
                _pendingTimer = null;
            }
        }
    }
}
