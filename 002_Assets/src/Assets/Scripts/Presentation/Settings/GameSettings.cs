using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace WarOfTimes.Presentation.Settings
{
    /// <summary>The player's own settings: graphics, window, UI scale, volumes and the key
    /// bindings. One record in a fixed place (Documents/War of Times), kept across matches
    /// and versions, so the settings screen edits <see cref="Current"/> and saves on close.</summary>
    public sealed class GameSettings
    {
        /// <summary>The smallest panel, in UI pixels, the HUD and menus are laid out for: a
        /// larger UI scale would push them off the window.</summary>
        private const float MinPanelWidth = 1280f, MinPanelHeight = 720f;

        /// <summary>The height at which Auto is 1x: the UI is drawn for a 1080p screen.</summary>
        private const float AutoHeight = 1080f;

        private static string DefaultFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "War of Times", "settings.txt");

        /// <summary>The settings in force. Defaults until <see cref="Load()"/>, so the audio and
        /// the UI can read it before the game has started.</summary>
        public static GameSettings Current { get; private set; } = new GameSettings();

        /// <summary>Render scale, anti-aliasing and shadows, as one choice.</summary>
        public GraphicsPreset Graphics = GraphicsPreset.High;
        public FullScreenMode Window = FullScreenMode.FullScreenWindow;
        /// <summary>The window size; 0 keeps the one the game started with.</summary>
        public int Width, Height;
        public bool VSync = true;
        /// <summary>Frames per second at most when VSync is off; 0 is no cap.</summary>
        public int FrameCap;
        /// <summary>The UI scale the player picked; 0 is Auto (see <see cref="EffectiveUiScale"/>).</summary>
        public float UiScale;
        /// <summary>0..1: the world's sounds, and the alerts and horns, each on its own.</summary>
        public float SoundVolume = 0.8f, AlertVolume = 0.8f;

        /// <summary>The largest UI scale at which the layout still fits this window.</summary>
        public static float MaxUiScale => Mathf.Min(Screen.width / MinPanelWidth, Screen.height / MinPanelHeight);

        /// <summary>The scale the UI is drawn at: Auto follows the window's height, 1x at 1080p,
        /// and no choice may make the layout overflow the window.</summary>
        public float EffectiveUiScale => Mathf.Min(UiScale > 0f ? UiScale : Screen.height / AutoHeight, MaxUiScale);

        /// <summary>Reads the saved settings and key bindings; with no file, or one that can't be
        /// read, the defaults.</summary>
        public static void Load() => Load(DefaultFile);

        /// <summary>Keeps the settings where <see cref="Load()"/> finds them next start.</summary>
        public void Save() => Save(DefaultFile);

        /// <summary>One setting a line, in a fixed order, then the key bindings that differ
        /// from the defaults as "Action=Key" lines.</summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var c = CultureInfo.InvariantCulture;
            var lines = new List<string>
            {
                Graphics.ToString(), Window.ToString(), Width.ToString(c), Height.ToString(c),
                VSync.ToString(c), FrameCap.ToString(c), UiScale.ToString(c),
                SoundVolume.ToString(c), AlertVolume.ToString(c),
            };
            lines.AddRange(KeyBindings.Save());
            File.WriteAllLines(path, lines);
        }

        public static void Load(string path)
        {
            var loaded = new GameSettings();
            string[] l = null;
            try
            {
                if (File.Exists(path))
                {
                    l = File.ReadAllLines(path);
                    var c = CultureInfo.InvariantCulture;
                    loaded = new GameSettings
                    {
                        Graphics = Enum.Parse<GraphicsPreset>(l[0]),
                        Window = Enum.Parse<FullScreenMode>(l[1]),
                        Width = int.Parse(l[2], c),
                        Height = int.Parse(l[3], c),
                        VSync = bool.Parse(l[4]),
                        FrameCap = int.Parse(l[5], c),
                        UiScale = float.Parse(l[6], c),
                        SoundVolume = float.Parse(l[7], c),
                        AlertVolume = float.Parse(l[8], c),
                    };
                }
            }
            catch (Exception)
            {
                l = null;   // a broken file: every default, the keys too
            }
            Current = loaded;
            KeyBindings.Load(l?[9..]);
        }

        /// <summary>Puts the settings into the engine. The graphics preset goes on a runtime copy
        /// of the render pipeline asset, named "(settings)", so the asset on disk never changes
        /// (the trailer looks for that copy).</summary>
        public void Apply()
        {
            if (!Application.isEditor)
                Screen.SetResolution(Width > 0 ? Width : Screen.width, Height > 0 ? Height : Screen.height, Window);
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            Application.targetFrameRate = VSync || FrameCap == 0 ? -1 : FrameCap;

            var pipe = QualitySettings.renderPipeline as UniversalRenderPipelineAsset;
            if (pipe == null) return;
            if (!pipe.name.EndsWith("(settings)"))
            {
                string name = pipe.name;
                pipe = Object.Instantiate(pipe);
                pipe.name = name + " (settings)";
                QualitySettings.renderPipeline = pipe;
            }
            int p = (int)Graphics;   // Low, Medium, High, Ultra
            pipe.renderScale = p == 0 ? 0.75f : 1f;
            pipe.msaaSampleCount = new[] { 1, 2, 4, 8 }[p];
            pipe.shadowDistance = new[] { 0f, 40f, 70f, 70f }[p];
            pipe.shadowCascadeCount = new[] { 1, 2, 4, 4 }[p];
            pipe.mainLightShadowmapResolution = new[] { 1024, 2048, 2048, 4096 }[p];
        }
    }
}
