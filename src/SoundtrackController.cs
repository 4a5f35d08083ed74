/*
 * Runs a small music player as a Unity component: it scans a folder for audio files, loads the
 * chosen one asynchronously through UnityWebRequest and plays it on its own AudioSource while
 * pausing the game's music source, which it reaches by reflection on MusicMan. Initialize must run
 * first, because it binds the config entries, creates the AudioSource and fills the track list
 * that Update and OnGUI read. PlayIndex starts a load, Update polls it each frame, and FinishLoad
 * installs the decoded clip and starts it. OnGUI draws a bar and a scrollable library list from a
 * 1920x1080 layout scaled to the screen, and its buttons call the same playback methods.
 * OwnsPlayback records whether this player holds the music; ReleaseNativeMusic and
 * StopAndReleaseNativeMusic hand the music back to the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Calsafen
{
    /// <summary>
    /// Update and OnGUI read the config entries that Initialize binds, so they depend on Initialize
    /// having run on this component.
    /// </summary>
    internal sealed class SoundtrackController : MonoBehaviour
    {
        /// <summary>
        /// Null when MusicMan has no such field; NativeMusicSource then returns null, and mixer
        /// routing and native pausing are skipped.
        /// </summary>
        private static readonly FieldInfo MusicSourceField =
            typeof(MusicMan).GetField("m_musicSource", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Looked up by type name at run time. When the type or method is missing it is null, and
        /// ReadValheimMusicVolume falls back to 1.
        /// </summary>
        private static readonly MethodInfo PlatformPrefsGetFloatMethod = FindPlatformPrefsGetFloatMethod();
        private static readonly FieldInfo CharacterScreenField = FindFejdField("m_characterSelectScreen");
        private static readonly FieldInfo SettingsField = FindFejdField("m_settingsPopup");
        /// <summary>
        /// While any of these panels has an active GameObject, the bar is hidden in the main menu.
        /// Entries whose field is not found are null, and IsFejdScreenOpen treats them as closed.
        /// </summary>
        private static readonly FieldInfo[] FejdSubmenuFields =
        {
            FindFejdField("m_startGamePanel"),
            FindFejdField("m_selectCharacterPanel"),
            FindFejdField("m_newCharacterPanel"),
            FindFejdField("m_characterSelectScreen"),
            FindFejdField("m_serverListPanel"),
            FindFejdField("m_createWorldPanel"),
            FindFejdField("m_worldListPanel"),
            FindFejdField("m_settingsPopup"),
            FindFejdField("m_settingsPanel"),
            FindFejdField("m_creditsPanel"),
            FindFejdField("m_manageSavesMenu")
        };
        private static readonly Color PrimarySilver = new Color(0.94f, 0.95f, 0.97f, 1f);
        private static readonly Color SecondarySilver = new Color(0.82f, 0.84f, 0.88f, 1f);
        /// <summary>
        /// DrawPlayerButton checks for ControlSilver and ControlSilverInactive by value to switch
        /// on hover, pressed and disabled colouring. Other colours passed to it are drawn as given.
        /// </summary>
        private static readonly Color ControlSilver = SecondarySilver;
        private static readonly Color ControlSilverHover = PrimarySilver;
        private static readonly Color ControlSilverInactive = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextShadow = new Color(0.035f, 0.040f, 0.050f, 0.90f);

        /// <summary>
        /// Returns null instead of throwing when the field does not exist. Every reader checks for
        /// null.
        /// </summary>
        private static FieldInfo FindFejdField(string fieldName)
        {
            return typeof(FejdStartup).GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Matches only a static GetFloat(string, float) overload. Returns null when either the
        /// type or that overload is absent.
        /// </summary>
        private static MethodInfo FindPlatformPrefsGetFloatMethod()
        {
            Type type = AccessTools.TypeByName("PlatformPrefs");
            return type == null
                ? null
                : type.GetMethod("GetFloat", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(float) }, null);
        }

        /// <summary>
        /// Becomes true in TakeOwnership and false only in ReleaseNativeMusic. While it is true,
        /// Update pauses native music again every frame.
        /// </summary>
        internal bool OwnsPlayback { get; private set; }
        private readonly List<TrackInfo> _tracks = new List<TrackInfo>();
        /// <summary>
        /// Holds only the native sources this component paused, so ReleaseNativeMusic resumes those
        /// and leaves any other paused source alone.
        /// </summary>
        private readonly HashSet<AudioSource> _pausedNativeSources = new HashSet<AudioSource>();
        private ConfigEntry<bool> _enabled, _showMenu, _showGame, _recursive, _showTrackName, _autoPlay;
        private ConfigEntry<string> _musicRoot, _extensions;
        private ConfigEntry<float> _defaultVolume;
        private ConfigEntry<int> _panelOffsetX, _panelOffsetY;
        private ManualLogSource _log;
        private AudioSource _source;
        /// <summary>
        /// A non-null request means a load is in flight. _loadingTrack and _loadingFormat belong to
        /// it and are used only for FinishLoad's log lines.
        /// </summary>
        private UnityWebRequest _loadRequest;
        private TrackInfo _loadingTrack;
        private DetectedAudioFormat _loadingFormat;
        private int _loadGeneration;
        /// <summary>
        /// -1 means no track has been chosen. In that state CurrentTrackLabel shows "Stopped" and
        /// TogglePlay starts index 0.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// The slider level, from 0 to 1. ApplyMusicVolume multiplies it by the game's music
        /// volume.
        /// </summary>
        private float _playbackVolume;
        private bool _startupTrackSelected;
        private bool _libraryOpen;
        private bool _minimized;
        /// <summary>
        /// Set when the user pauses. It keeps the AutoPlay check in Update from treating the paused
        /// clip as finished and skipping ahead.
        /// </summary>
        private bool _manualPause;
        private bool _draggingPanel;
        private Vector2 _dragOffset;
        private Vector2 _scroll;
        private GUIStyle _barStyle, _buttonStyle, _labelStyle, _groupStyle;
        private bool _initialized;

        internal void Initialize(ConfigFile config, ManualLogSource log)
        {
            // A second call returns here, so config entries are bound and the library is scanned
            // only once per component.
            if (_initialized) { return; }
            _initialized = true;
            _log = log;
            _enabled = config.Bind("General", "Enabled", true, "Enable the soundtrack player.");
            _showMenu = config.Bind("General", "ShowInMainMenu", true, "Show underneath the Valheim logo.");
            _showGame = config.Bind("General", "ShowInGame", true, "Keep the same player available in game.");
            _musicRoot = config.Bind("Library", "MusicRoot", Plugin.DataRoot, "Path relative to the Valheim directory, or an absolute path.");
            _recursive = config.Bind("Library", "RecursiveSearch", true, "Discover MP3 and OGG files in nested folders.");
            _extensions = config.Bind("Library", "SupportedExtensions", ".mp3,.ogg", "Comma-separated audio extensions.");
            _showTrackName = config.Bind("Player", "ShowTrackName", true, "Show the selected file name.");
            _defaultVolume = config.Bind("Player", "DefaultVolume", 0.8f, new ConfigDescription("Initial player volume.", new AcceptableValueRange<float>(0f, 1f)));
            _autoPlay = config.Bind("Player", "AutoPlay", false, "Start playback automatically after entering the menu. Disabled by default; playback is user-controlled.");
            _panelOffsetX = config.Bind("Layout", "PanelOffsetX", 0, "Horizontal soundtrack-panel offset. Hold Ctrl and drag with the left mouse button.");
            _panelOffsetY = config.Bind("Layout", "PanelOffsetY", 0, "Vertical soundtrack-panel offset. Hold Ctrl and drag with the left mouse button.");

            // Reuses an AudioSource that is already on the object, and adds one otherwise.
            _source = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            _playbackVolume = _defaultVolume.Value;
            _source.volume = _playbackVolume;
            // spatialBlend 0 makes the source 2D, so listener distance and position do not change
            // its level. Doppler is off for the same reason.
            _source.spatialBlend = 0f;
            _source.dopplerLevel = 0f;
            _source.bypassEffects = false;
            _source.bypassListenerEffects = false;
            _source.bypassReverbZones = true;
            ScanLibrary();
            // A random track starts on launch whenever the player is enabled and the library is
            // not empty, regardless of AutoPlay. The int overload of Random.Range excludes its
            // upper bound, so with 5 tracks the index is 0 to 4.
            if (_enabled.Value && !_startupTrackSelected && _tracks.Count > 0)
            {
                _startupTrackSelected = true;
                PlayIndex(UnityEngine.Random.Range(0, _tracks.Count));
            }
        }

        private void ScanLibrary()
        {
            // The list is cleared first, so a missing root leaves the library empty rather than
            // stale.
            _tracks.Clear();
            var root = ResolveMusicRoot(_musicRoot.Value);
            if (!Directory.Exists(root)) { _log.LogWarning("[SyriRen] Music root does not exist: " + root); return; }
            // Entries are trimmed and lower-cased, and empty entries are dropped. For example, "
            // .MP3, .ogg ," becomes {".mp3", ".ogg"}. They must keep the leading dot, because
            // Path.GetExtension returns it.
            var extensions = new HashSet<string>(_extensions.Value.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0));
            try
            {
                // Sorting by full path, ignoring case, keeps files of one folder next to each
                // other. DrawLibrary depends on this to print each group heading once. An
                // exception ends the scan but keeps the tracks already added.
                foreach (var file in EnumerateAudioFiles(root, _recursive.Value).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (!extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) { continue; }
                    // Example: root "/music" and file "/music/Boss/Phase2/a.ogg" give
                    // "Boss/Phase2", which becomes the group. A file directly under the root gives
                    // an empty directory, and its group comes from PrefixGroup.
                    var relative = Path.GetDirectoryName(file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    var title = Path.GetFileNameWithoutExtension(file);
                    var group = string.IsNullOrWhiteSpace(relative)
                        ? PrefixGroup(title)
                        : relative.Replace(Path.DirectorySeparatorChar, '/');
                    _tracks.Add(new TrackInfo { Path = file, Group = group, Title = title });
                }
                _log.LogInfo("[SyriRen] Discovered " + _tracks.Count + " track(s) under " + root);
            }
            catch (Exception ex) { _log.LogWarning("[SyriRen] Library scan stopped safely: " + ex.Message); }
        }

        /// <summary>
        /// Walks the folders depth-first with an explicit stack and yields files lazily. The try
        /// blocks wrap only the directory calls, because C# does not allow yield return inside a
        /// try that has a catch. An unreadable folder is logged and skipped.
        /// </summary>
        private IEnumerable<string> EnumerateAudioFiles(string root, bool recursive)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                string[] files;
                try { files = Directory.GetFiles(directory); }
                catch (Exception ex)
                {
                    _log.LogWarning("[SyriRen] Skipping inaccessible folder '" + directory + "': " + ex.Message);
                    continue;
                }
                for (var i = 0; i < files.Length; i++) { yield return files[i]; }
                if (!recursive) { continue; }
                string[] subdirectories;
                try { subdirectories = Directory.GetDirectories(directory); }
                catch (Exception ex)
                {
                    _log.LogWarning("[SyriRen] Cannot enumerate subfolders of '" + directory + "': " + ex.Message);
                    continue;
                }
                // Subfolders are pushed in reverse so they pop in the order GetDirectories
                // returned them.
                for (var i = subdirectories.Length - 1; i >= 0; i--) { pending.Push(subdirectories[i]); }
            }
        }

        /// <summary>
        /// Example: "BepInEx/music" resolves under Paths.BepInExRootPath, and "music" resolves
        /// under Paths.GameRootPath. An absolute path is only normalised. Null is treated as empty
        /// and so resolves to the game root itself.
        /// </summary>
        private static string ResolveMusicRoot(string configured)
        {
            // This one configured value, with either kind of slash and any letter case, is mapped
            // to Plugin.DataRoot instead of being resolved as a path.
            if (string.Equals((configured ?? string.Empty).Replace('\\', '/'), "BepInEx/config/expand_world", StringComparison.OrdinalIgnoreCase))
            {
                return Plugin.DataRoot;
            }
            if (Path.IsPathRooted(configured ?? string.Empty))
            {
                return Path.GetFullPath(configured);
            }
            string relative = (configured ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
            string bepInExPrefix = "BepInEx" + Path.DirectorySeparatorChar;
            if (relative.StartsWith(bepInExPrefix, StringComparison.OrdinalIgnoreCase))
            {
                relative = relative.Substring(bepInExPrefix.Length);
                return Path.GetFullPath(Path.Combine(Paths.BepInExRootPath, relative));
            }
            return Path.GetFullPath(Path.Combine(Paths.GameRootPath, relative));
        }

        /// <summary>
        /// "[Boss] Theme" gives "BOSS". "[]Theme" has its ']' at index 1, which fails end &gt; 1,
        /// so it gives "OTHER", as does any title without a leading '['.
        /// </summary>
        private static string PrefixGroup(string title)
        {
            if (!string.IsNullOrEmpty(title) && title[0] == '[')
            {
                int end = title.IndexOf(']');
                if (end > 1) { return title.Substring(1, end - 1).ToUpperInvariant(); }
            }
            return "OTHER";
        }

        private void Update()
        {
            // When Enabled is switched off, playback is stopped and native music is handed back
            // once. After that OwnsPlayback is false, so this branch does nothing more.
            if (!_enabled.Value)
            {
                if (OwnsPlayback) { StopAndReleaseNativeMusic(); }
                return;
            }
            // Repeated every frame while owned: native music that starts again is paused again,
            // and changes to the slider or to the game's music volume reach the source.
            if (OwnsPlayback)
            {
                ConfigureMusicRouting();
                PauseNativeMusic();
                ApplyMusicVolume();
            }
            // With loop off, a clip that has played to its end stops playing, and that is the cue
            // to advance. A pending load, a manual pause or a missing clip each block the advance.
            if (_autoPlay.Value && OwnsPlayback && !_manualPause && _loadRequest == null && _source.clip != null && !_source.isPlaying) { Next(); }
            // The request is polled here rather than awaited, so FinishLoad always runs on the
            // main thread inside Update.
            if (_loadRequest != null && _loadRequest.isDone) { FinishLoad(); }
        }

        private void OnGUI()
        {
            if (!_enabled.Value || !ShouldShow()) { return; }
            EnsureStyles();
            // Example: 2560x1440 gives scale 1.333 and a logical 1920x1080 canvas. 1280x1024 gives
            // min(0.667, 0.948) = 0.667 and a logical 1920x1536 canvas.
            float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            var previousMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float width = Screen.width / scale, height = Screen.height / scale;
            float barWidth = _minimized ? 176f : 440f;
            var canonicalBar = new Rect((width - barWidth) * 0.5f, 6f, barWidth, 28f);
            var bar = canonicalBar;
            // Stored offsets are clamped so the bar stays fully on screen even after a resolution
            // change. For example, an offset of 5000 puts a 440-wide bar at x = 1480 on a
            // 1920-wide canvas.
            bar.x = Mathf.Clamp(bar.x + _panelOffsetX.Value, 0f, Mathf.Max(0f, width - bar.width));
            bar.y = Mathf.Clamp(bar.y + _panelOffsetY.Value, 0f, Mathf.Max(0f, height - bar.height));
            // Drag handling comes before the buttons are drawn. A Ctrl-click is consumed here and
            // starts a drag instead of pressing the button under the cursor.
            HandlePanelDrag(ref bar, canonicalBar, width, height);
            DrawBar(bar);
            if (_libraryOpen) { DrawLibrary(new Rect(bar.x, bar.yMax + 4f, bar.width, 220f)); }
            GUI.matrix = previousMatrix;
        }

        /// <summary>
        /// Ctrl plus a left click inside the bar starts a drag. _dragOffset keeps the grab point
        /// under the cursor so the bar does not jump. Offsets are stored relative to the centred
        /// position: with canonical x = 740 (1920 minus 440, halved), dragging the bar to x = 800
        /// stores PanelOffsetX = 60.
        /// </summary>
        private void HandlePanelDrag(ref Rect bar, Rect canonicalBar, float logicalWidth, float logicalHeight)
        {
            var current = Event.current;
            bool dragModifier = current.control || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (current.type == EventType.MouseDown && current.button == 0 && dragModifier && bar.Contains(current.mousePosition))
            {
                _draggingPanel = true;
                _dragOffset = current.mousePosition - new Vector2(bar.x, bar.y);
                current.Use();
            }

            if (_draggingPanel && current.type == EventType.MouseDrag && dragModifier)
            {
                Vector2 position = current.mousePosition - _dragOffset;
                bar.x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, logicalWidth - bar.width));
                bar.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, logicalHeight - bar.height));
                _panelOffsetX.Value = Mathf.RoundToInt(bar.x - canonicalBar.x);
                _panelOffsetY.Value = Mathf.RoundToInt(bar.y - canonicalBar.y);
                current.Use();
            }

            // Releasing the mouse or letting go of Ctrl ends the drag. The config file is written
            // once here rather than on every drag event.
            if (_draggingPanel && (current.type == EventType.MouseUp || !dragModifier))
            {
                Plugin.Instance.RuntimeConfig.Save();
                _draggingPanel = false;
                if (current.type == EventType.MouseUp) { current.Use(); }
            }
        }

        private bool ShouldShow()
        {
            // In the main menu the bar needs ShowInMainMenu and no open submenu. Every other scene
            // depends only on ShowInGame.
            if (IsMainMenu()) { return _showMenu.Value && !IsAnyFejdSubmenuOpen(); }
            return _showGame.Value;
        }

        private static bool IsAnyFejdSubmenuOpen()
        {
            for (int i = 0; i < FejdSubmenuFields.Length; i++)
            {
                if (IsFejdScreenOpen(FejdSubmenuFields[i])) { return true; }
            }
            return false;
        }

        private static bool IsMainMenu()
        {
            // The main menu is recognised only by the active scene's name, "start", ignoring case.
            var scene = SceneManager.GetActiveScene().name;
            return string.Equals(scene, "start", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFejdScreenOpen(FieldInfo field)
        {
            if (FejdStartup.instance == null || field == null) { return false; }
            var screen = field.GetValue(FejdStartup.instance) as GameObject;
            // activeInHierarchy counts a panel under an inactive parent as closed.
            return screen != null && screen.activeInHierarchy;
        }

        private void DrawBar(Rect bar)
        {
            DrawPanel(bar, false);
            float rowY = bar.y + 2f;
            string label = CurrentTrackLabel();
            if (_minimized)
            {
                DrawShadowedLabel(new Rect(bar.x + 9f, rowY, 132f, 24f), label, _labelStyle, PrimarySilver);
                if (DrawPlayerButton(new Rect(bar.xMax - 30f, rowY, 25f, 24f), "+", ControlSilver)) { _minimized = false; }
                return;
            }

            // Layout of the full bar, relative to its left edge: previous 145, play 173, next 201,
            // R 229, slider 259 to 321, LIB 326 to 364, minimise 382, close 410. Nothing overlaps
            // within the 440 width.
            DrawShadowedLabel(new Rect(bar.x + 9f, rowY, 126f, 24f), label, _labelStyle, BarTextColor());
            const float step = 28f;
            float cursor = bar.x + 145f;
            if (DrawPlayerButton(new Rect(cursor, rowY, 26f, 24f), "|<", ControlSilver)) { Previous(); }
            cursor += step;
            // The label follows isPlaying, so it also shows ">" while a track is still loading.
            if (DrawPlayerButton(new Rect(cursor, rowY, 26f, 24f), _source.isPlaying ? "II" : ">", ControlSilver)) { TogglePlay(); }
            cursor += step;
            if (DrawPlayerButton(new Rect(cursor, rowY, 26f, 24f), ">|", ControlSilver)) { Next(); }
            cursor += step;
            // "R" toggles AutoPlay, and its text colour shows whether AutoPlay is on.
            if (DrawPlayerButton(new Rect(cursor, rowY, 26f, 24f), "R", _autoPlay.Value ? ControlSilver : ControlSilverInactive)) { _autoPlay.Value = !_autoPlay.Value; }
            cursor += 30f;
            // Only the stored level changes here. The source volume follows in Update through
            // ApplyMusicVolume, which runs only while this player owns playback.
            _playbackVolume = GUI.HorizontalSlider(new Rect(cursor, rowY + 7f, 62f, 12f), _playbackVolume, 0f, 1f);
            cursor += 67f;
            if (DrawPlayerButton(new Rect(cursor, rowY, 38f, 24f), "LIB", ControlSilver)) { _libraryOpen = !_libraryOpen; }
            if (DrawPlayerButton(new Rect(bar.xMax - 58f, rowY, 25f, 24f), "-", ControlSilver)) { _minimized = true; _libraryOpen = false; }
            // Closing writes Enabled = false to config. From then on Update and OnGUI return
            // early, so the bar reappears only after Enabled is set back to true.
            if (DrawPlayerButton(new Rect(bar.xMax - 30f, rowY, 25f, 24f), "X", ControlSilver)) { _enabled.Value = false; StopAndReleaseNativeMusic(); _libraryOpen = false; }
        }

        private string CurrentTrackLabel()
        {
            if (!_showTrackName.Value) { return string.Empty; }
            // _currentIndex is set when a load starts, so the label shows the chosen track even
            // while it loads or after its load fails.
            if (_currentIndex < 0 || _currentIndex >= _tracks.Count) { return "Stopped"; }
            var track = _tracks[_currentIndex];
            var title = track.Title ?? string.Empty;
            const string prefix = "Calsafen Soundtrack";
            // Strips the shared prefix, so "Calsafen Soundtrack - Dawn" shows as "Dawn".
            if (title.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { title = title.Substring(prefix.Length).TrimStart(' ', '-', '–', '—', ':', '_'); }
            // Titles longer than 20 characters are cut to 19 plus an ellipsis. For example, "A
            // Very Long Track Name" (22 characters) shows as "A Very Long Track N…".
            return title.Length > 20 ? title.Substring(0, 19) + "…" : title;
        }

        private void DrawLibrary(Rect panel)
        {
            DrawPanel(panel, true);
            var inner = new Rect(panel.x + 14f, panel.y + 14f, panel.width - 28f, panel.height - 28f);
            // Height estimate: 30 per track plus 26 per group heading plus 8, but never less than
            // the viewport. A group that comes back after another gets a heading again. For
            // example, 10 tracks under 3 headings gives 386.
            float viewportContentHeight = Mathf.Max(inner.height, _tracks.Count * 30f + _tracks.Where((t, i) => i == 0 || !string.Equals(t.Group, _tracks[i - 1].Group, StringComparison.OrdinalIgnoreCase)).Count() * 26f + 8f);
            // Content is 20 narrower than the viewport to leave room for the vertical scrollbar,
            // which is always shown.
            _scroll = GUI.BeginScrollView(inner, _scroll, new Rect(0f, 0f, inner.width - 20f, viewportContentHeight), false, true);
            float y = 0f;
            string group = null;
            for (var i = 0; i < _tracks.Count; i++)
            {
                var track = _tracks[i];
                // A heading is printed whenever the group differs from the previous track's group,
                // ignoring case. It advances y by 25, and each track row advances it by 30.
                if (!string.Equals(group, track.Group, StringComparison.OrdinalIgnoreCase))
                {
                    group = track.Group;
                    DrawShadowedLabel(new Rect(6f, y, inner.width - 32f, 24f), group, _groupStyle, PrimarySilver);
                    y += 25f;
                }
                var rect = new Rect(12f, y, inner.width - 40f, 27f);
                if (DrawPlayerButton(rect, track.Title, PrimarySilver, FontStyle.Normal)) { PlayIndex(i); _libraryOpen = false; }
                y += 30f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Wraps around: from index 0 or -1 it goes to the last track. Next from -1 or from the
        /// last track goes to 0, and it passes over tracks that PlayIndex refuses, coming back to
        /// the current one last.
        /// </summary>
        private void Previous() { if (_tracks.Count > 0) { PlayIndex(_currentIndex <= 0 ? _tracks.Count - 1 : _currentIndex - 1); } }
        /// <summary>
        /// With an empty list the loop body never runs, so the modulo never divides by zero.
        /// </summary>
        private void Next() { for (var step = 1; step <= _tracks.Count; step++) { if (PlayIndex((_currentIndex + step) % _tracks.Count)) { return; } } }
        /// <summary>
        /// With no clip (nothing chosen yet, a load still pending, or a failed load), the play
        /// button starts or restarts the current index. Pausing hands native music back to the
        /// game, and resuming takes ownership again.
        /// </summary>
        private void TogglePlay() { if (_source.clip == null) { if (_tracks.Count > 0) PlayIndex(_currentIndex < 0 ? 0 : _currentIndex); return; } if (_source.isPlaying) { _manualPause = true; _source.Pause(); ReleaseNativeMusic(); } else { TakeOwnership(); _manualPause = false; _source.Play(); } }

        /// <summary>
        /// Playback is chosen from the file's header bytes, not its extension. Anything not
        /// detected as MP3 or Ogg stays in the list but is refused here, before the current clip is
        /// touched. Returns whether a load was started.
        /// </summary>
        private bool PlayIndex(int index)
        {
            // An out-of-range index or a deleted file is refused before anything about the current
            // playback changes.
            if (index < 0 || index >= _tracks.Count || !File.Exists(_tracks[index].Path)) { return false; }
            var track = _tracks[index];
            var detectedFormat = DetectAudioFormat(track.Path);
            if (!TryGetUnityAudioType(detectedFormat, out AudioType unityAudioType))
            {
                _log.LogWarning("[SyriRen] Load rejected; track='" + track.Title + "'; path='" + track.Path +
                    "'; extension='" + Path.GetExtension(track.Path) + "'; detected='" + DescribeAudioFormat(detectedFormat) +
                    "'; reason='The file is not MP3 or Ogg Vorbis. It remains listed but cannot be decoded by Valheim/Unity.'");
                return false;
            }
            // A mismatch is only logged. Playback still follows the detected format.
            if (!ExtensionMatchesDetectedFormat(Path.GetExtension(track.Path), detectedFormat))
            {
                _log.LogWarning("[SyriRen] Extension mismatch; track='" + track.Title + "'; path='" + track.Path +
                    "'; extension='" + Path.GetExtension(track.Path) + "'; detected='" + DescribeAudioFormat(detectedFormat) +
                    "'. Loading according to the detected format.");
            }

            // Order matters here. Ownership is taken first, and then the old clip is stopped and
            // destroyed to free the runtime-created audio. Any earlier request is aborted so its
            // result can never replace the new one.
            TakeOwnership();
            _manualPause = false;
            _currentIndex = index;
            _source.Stop();
            if (_source.clip != null) { Destroy(_source.clip); }
            _source.clip = null;
            _loadRequest?.Abort();
            _loadRequest?.Dispose();
            _loadingTrack = track;
            _loadingFormat = detectedFormat;
            string uri = new Uri(track.Path).AbsoluteUri;
            _log.LogInfo("[SyriRen] Loading track='" + track.Title + "'; path='" + track.Path +
                "'; extension='" + Path.GetExtension(track.Path) + "'; detected='" + DescribeAudioFormat(detectedFormat) +
                "'; uri='" + uri + "'.");
            _loadRequest = UnityWebRequestMultimedia.GetAudioClip(uri, unityAudioType);
            _loadGeneration++;
            _loadRequest.SendWebRequest();
            return true;
        }

        private void FinishLoad()
        {
            // Pending state is copied and cleared before anything can throw, so Update never picks
            // up the same request twice. The finally block disposes the request on every path.
            var request = _loadRequest;
            var track = _loadingTrack;
            var detectedFormat = _loadingFormat;
            _loadRequest = null;
            _loadingTrack = null;
            _loadingFormat = DetectedAudioFormat.Unknown;
            try
            {
                // On any failure the source keeps no clip. The next press of the play button then
                // retries the same index through TogglePlay.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    _log.LogWarning("[SyriRen] Load failed; track='" + TrackLogName(track) + "'; path='" + TrackLogPath(track) +
                        "'; extension='" + TrackLogExtension(track) + "'; detected='" + DescribeAudioFormat(detectedFormat) +
                        "'; error='" + request.error + "'.");
                    return;
                }
                var loadedClip = DownloadHandlerAudioClip.GetContent(request);
                if (loadedClip == null)
                {
                    _log.LogWarning("[SyriRen] Load failed; track='" + TrackLogName(track) + "'; path='" + TrackLogPath(track) +
                        "'; extension='" + TrackLogExtension(track) + "'; detected='" + DescribeAudioFormat(detectedFormat) +
                        "'; error='Decoder returned no AudioClip'.");
                    return;
                }
                loadedClip.name = TrackLogName(track);
                _source.clip = loadedClip;
                _manualPause = false;
                // Routing and volume are set before Play, so the first samples already go through
                // the music mixer group at the right level.
                ConfigureMusicRouting();
                ApplyMusicVolume();
                _source.Play();
                _log.LogInfo("[SyriRen] Load succeeded; track='" + TrackLogName(track) + "'; path='" + TrackLogPath(track) +
                    "'; extension='" + TrackLogExtension(track) + "'; detected='" + DescribeAudioFormat(detectedFormat) + "'.");
            }
            catch (Exception ex)
            {
                _log.LogWarning("[SyriRen] Load failed; track='" + TrackLogName(track) + "'; path='" + TrackLogPath(track) +
                    "'; extension='" + TrackLogExtension(track) + "'; detected='" + DescribeAudioFormat(detectedFormat) +
                    "'; error='" + ex.Message + "'.");
            }
            finally { request.Dispose(); }
        }

        /// <summary>
        /// Only MP3 and Ogg map to a Unity AudioType. ISO media and unknown files make PlayIndex
        /// refuse the track.
        /// </summary>
        private static bool TryGetUnityAudioType(DetectedAudioFormat format, out AudioType type)
        {
            if (format == DetectedAudioFormat.Mp3) { type = AudioType.MPEG; return true; }
            if (format == DetectedAudioFormat.OggVorbis) { type = AudioType.OGGVORBIS; return true; }
            type = AudioType.UNKNOWN;
            return false;
        }

        /// <summary>
        /// Reads up to 12 header bytes and checks them in order: "OggS", an "ID3" tag, "ftyp" at
        /// offset 4 for ISO base media, then an MPEG frame sync (0xFF followed by three set high
        /// bits). Fewer than 4 bytes, or any I/O error, gives Unknown.
        /// </summary>
        private static DetectedAudioFormat DetectAudioFormat(string path)
        {
            try
            {
                var signature = new byte[12];
                using (var stream = File.OpenRead(path)) { if (stream.Read(signature, 0, signature.Length) < 4) { return DetectedAudioFormat.Unknown; } }
                if (signature[0] == (byte)'O' && signature[1] == (byte)'g' && signature[2] == (byte)'g' && signature[3] == (byte)'S') { return DetectedAudioFormat.OggVorbis; }
                if (signature[0] == (byte)'I' && signature[1] == (byte)'D' && signature[2] == (byte)'3') { return DetectedAudioFormat.Mp3; }
                // When only 4 to 7 bytes were read, the rest of the buffer is still zero, so this
                // check fails.
                if (signature[4] == (byte)'f' && signature[5] == (byte)'t' && signature[6] == (byte)'y' && signature[7] == (byte)'p') { return DetectedAudioFormat.IsoBaseMedia; }
                if (signature[0] == 0xff && (signature[1] & 0xe0) == 0xe0) { return DetectedAudioFormat.Mp3; }
            }
            catch { }
            return DetectedAudioFormat.Unknown;
        }

        /// <summary>
        /// Only .mp3 with MP3 and .ogg with Ogg count as matching, ignoring case. Any other pairing
        /// is a mismatch.
        /// </summary>
        private static bool ExtensionMatchesDetectedFormat(string extension, DetectedAudioFormat format)
        {
            return (format == DetectedAudioFormat.Mp3 && string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase)) ||
                (format == DetectedAudioFormat.OggVorbis && string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase));
        }

        private static string DescribeAudioFormat(DetectedAudioFormat format)
        {
            if (format == DetectedAudioFormat.Mp3) { return "MP3"; }
            if (format == DetectedAudioFormat.OggVorbis) { return "Ogg Vorbis"; }
            if (format == DetectedAudioFormat.IsoBaseMedia) { return "ISO-BMFF/MP4/M4A"; }
            return "unknown";
        }

        /// <summary>
        /// These accept a null track because FinishLoad logs through them with whatever track was
        /// pending.
        /// </summary>
        private static string TrackLogName(TrackInfo track) { return track == null ? "<none>" : track.Title; }
        private static string TrackLogPath(TrackInfo track) { return track == null ? "<none>" : track.Path; }
        private static string TrackLogExtension(TrackInfo track) { return track == null ? "<none>" : Path.GetExtension(track.Path); }
        private void TakeOwnership() { OwnsPlayback = true; ConfigureMusicRouting(); PauseNativeMusic(); }
        /// <summary>
        /// Uses the game's music mixer group for this source, so it plays through the same mixer
        /// path as native music.
        /// </summary>
        private void ConfigureMusicRouting() { var native = NativeMusicSource(); if (native == null || native == _source) { return; } _source.outputAudioMixerGroup = native.outputAudioMixerGroup; }
        /// <summary>
        /// Example: slider 0.8 and game music volume 0.5 give a source volume of 0.4.
        /// </summary>
        private void ApplyMusicVolume() { _source.volume = _playbackVolume * ReadValheimMusicVolume(); }

        /// <summary>
        /// Calls GetFloat("MusicVolume", 1) by reflection and clamps the result to 0 to 1. If the
        /// method is missing or the call throws, it returns 1, and the slider alone sets the level.
        /// </summary>
        private static float ReadValheimMusicVolume()
        {
            try
            {
                if (PlatformPrefsGetFloatMethod != null)
                {
                    return Mathf.Clamp01((float)PlatformPrefsGetFloatMethod.Invoke(null, new object[] { "MusicVolume", 1f }));
                }
            }
            catch { }
            return 1f;
        }

        private void PauseNativeMusic()
        {
            var native = NativeMusicSource();
            // Only a native source that is actually playing is paused and recorded. Because the
            // set ignores duplicates, pausing each frame records a source once.
            if (native == null || native == _source || !native.isPlaying) { return; }
            native.Pause();
            _pausedNativeSources.Add(native);
        }

        private void ReleaseNativeMusic()
        {
            // A copy of the set is iterated, and sources that have been destroyed are skipped.
            foreach (var native in _pausedNativeSources.ToArray()) { if (native != null) { native.UnPause(); } }
            _pausedNativeSources.Clear();
            OwnsPlayback = false;
        }

        private void StopAndReleaseNativeMusic()
        {
            // Cancels any load in flight and stops the source but keeps the current clip. It also
            // clears the manual pause before native music is handed back.
            _loadGeneration++;
            _loadRequest?.Abort();
            _loadRequest?.Dispose();
            _loadRequest = null;
            if (_source != null) { _source.Stop(); }
            _manualPause = false;
            ReleaseNativeMusic();
        }

        private static AudioSource NativeMusicSource()
        {
            // Null when no MusicMan instance exists yet or the field was not found. Every caller
            // treats null as "no native music".
            return MusicMan.instance == null || MusicSourceField == null
                ? null
                : MusicSourceField.GetValue(MusicMan.instance) as AudioSource;
        }

        private Color BarTextColor() { return new Color(0.90f, 0.67f, 0.16f, 1f); }

        private void EnsureStyles()
        {
            // Styles are built on the first OnGUI call because GUI.skin can be used only inside
            // OnGUI. They are then reused.
            if (_barStyle != null) { return; }
            _barStyle = new GUIStyle(GUI.skin.box);
            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _groupStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _labelStyle.normal.textColor = PrimarySilver;
            _groupStyle.normal.textColor = PrimarySilver;
            // Button backgrounds are cleared because DrawPlayerButton paints its own filled
            // rectangle underneath.
            _buttonStyle.normal.background = null;
            _buttonStyle.hover.background = null;
            _buttonStyle.active.background = null;
            _buttonStyle.normal.textColor = ControlSilver;
            _buttonStyle.hover.textColor = ControlSilverHover;
            _buttonStyle.active.textColor = ControlSilverInactive;
        }

        private bool DrawPlayerButton(Rect rect, string text)
        {
            return DrawPlayerButton(rect, text, null);
        }

        private bool DrawPlayerButton(Rect rect, string text, Color? forcedTextColor)
        {
            return DrawPlayerButton(rect, text, forcedTextColor, null);
        }

        /// <summary>
        /// Paints the fill, takes clicks through an invisible GUI.Button, then draws the text with
        /// the shared _buttonStyle changed for this call only. The colour and font style are
        /// restored before returning so the next button starts from the defaults.
        /// </summary>
        private bool DrawPlayerButton(Rect rect, string text, Color? forcedTextColor, FontStyle? forcedFontStyle)
        {
            bool hover = rect.Contains(Event.current.mousePosition);
            var previous = GUI.color;
            GUI.color = hover ? new Color(0.20f, 0.22f, 0.26f, 0.98f) : new Color(0.075f, 0.08f, 0.10f, 0.96f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
            bool pressed = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            var previousText = _buttonStyle.normal.textColor;
            var previousFontStyle = _buttonStyle.fontStyle;
            // A colour that is passed in wins. Without one, the text turns white on hover.
            if (forcedTextColor.HasValue)
            {
                _buttonStyle.normal.textColor = forcedTextColor.Value;
            }
            else if (hover)
            {
                _buttonStyle.normal.textColor = Color.white;
            }
            // The two control colours get state colouring: disabled, or pressed (left mouse held
            // while hovering), shows the inactive grey, and hover shows the bright silver.
            if (forcedTextColor == ControlSilver || forcedTextColor == ControlSilverInactive)
            {
                _buttonStyle.normal.textColor = !GUI.enabled
                    ? ControlSilverInactive
                    : hover
                        ? Input.GetMouseButton(0) ? ControlSilverInactive : ControlSilverHover
                        : forcedTextColor.Value;
            }
            if (forcedFontStyle.HasValue)
            {
                _buttonStyle.fontStyle = forcedFontStyle.Value;
            }
            DrawShadowedLabel(rect, text ?? string.Empty, _buttonStyle, _buttonStyle.normal.textColor);
            _buttonStyle.normal.textColor = previousText;
            _buttonStyle.fontStyle = previousFontStyle;
            return pressed;
        }

        /// <summary>
        /// A dark copy of the text is drawn 1.2 units down and to the right first, then the real
        /// text on top. The style's colour is restored afterwards because styles are shared.
        /// </summary>
        private static void DrawShadowedLabel(Rect rect, string text, GUIStyle style, Color color)
        {
            var previous = style.normal.textColor;
            style.normal.textColor = TextShadow;
            GUI.Label(new Rect(rect.x + 1.2f, rect.y + 1.2f, rect.width, rect.height), text, style);
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            style.normal.textColor = previous;
        }

        private void DrawPanel(Rect rect, bool libraryBody)
        {
            var previous = GUI.color;
            // The library body gets a slightly lighter fill than the bar.
            GUI.color = libraryBody
                ? new Color(0.055f, 0.06f, 0.07f, 0.98f)
                : new Color(0.035f, 0.04f, 0.05f, 0.98f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Stops playback and hands music back to the game without changing the Enabled setting.
        /// </summary>
        internal void Shutdown() { StopAndReleaseNativeMusic(); }
    }
}
