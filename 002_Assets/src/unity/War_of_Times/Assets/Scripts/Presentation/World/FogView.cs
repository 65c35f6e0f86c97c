using System;
using WarOfTimes.Sim.Vision;
using UnityEngine;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// Renders the viewing player's <see cref="Visibility"/> over the world as
    /// one full-map GPU texture laid over the terrain, never per-tile overlays.
    /// Every frame the displayed texture eases toward the target, so a tile
    /// changing state fades in or out instead of popping; the two render
    /// textures are swapped as a ping-pong pair.
    /// </summary>
    public sealed class FogView
    {
        private static readonly int FogId = Shader.PropertyToID("_WoTFog");
        private static readonly int ParamsId = Shader.PropertyToID("_WoTFogParams");
        private static readonly int TargetId = Shader.PropertyToID("_Target");
        private static readonly int RateId = Shader.PropertyToID("_Rate");

        private readonly int _width;
        private readonly float _worldSize;
        private readonly Texture2D _target;
        private readonly byte[] _view;
        private readonly Material _fade;
        private RenderTexture _displayed;
        private RenderTexture _scratch;

        public int Player { get; private set; }

        public FogView(int width, float worldSize, Material fadeMaterial)
        {
            _width = width;
            _worldSize = worldSize;
            _fade = fadeMaterial;
            _view = new byte[width * width];
            _target = new Texture2D(width, width, TextureFormat.R8, mipChain: false, linear: true)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Fog target",
            };
            _displayed = NewTexture("Fog displayed");
            _scratch = NewTexture("Fog scratch");
        }

        private RenderTexture NewTexture(string name)
        {
            var texture = new RenderTexture(_width, _width, 0, RenderTextureFormat.R8,
                RenderTextureReadWrite.Linear)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = name,
            };
            texture.Create();
            return texture;
        }

        /// <summary>Copies the player's view into the target texture; with snap, shows it at once.</summary>
        public void UpdateTarget(Visibility vision, int player, bool snap = false)
        {
            Player = player;
            vision.CopyView(player, _view);
            _target.SetPixelData(_view, 0);
            _target.Apply(updateMipmaps: false);
            if (snap) Graphics.Blit(_target, _displayed);
        }

        /// <summary>
        /// Eases the displayed fog toward the target and publishes it for the
        /// terrain shader. One full-texture blit.
        /// </summary>
        public void Tick(float deltaTime)
        {
            _fade.SetTexture(TargetId, _target);
            // Linger long enough to notice, not so quickly it reads as a cut.
            _fade.SetFloat(RateId, 1f - Mathf.Exp(-6f * deltaTime));
            Graphics.Blit(_displayed, _scratch, _fade);
            (_displayed, _scratch) = (_scratch, _displayed); // ping-pong, no allocation

            Shader.SetGlobalTexture(FogId, _displayed);
            Shader.SetGlobalVector(ParamsId,
                new Vector4(1f / _worldSize, 1f, 0f, 0f));
        }

        public static void Disable() => Shader.SetGlobalVector(ParamsId, Vector4.zero);

        public void Release()
        {
            Disable();
            _displayed.Release();
            _scratch.Release();
            UnityEngine.Object.Destroy(_target);
        }
    }
}
