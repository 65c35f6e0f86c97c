/*
 * Turns simulation events, gunshots and damaged buildings into particles for display, so every
 * float and random number stays on the presentation side. The constructor builds three world-space
 * particle systems under one root object. OnEvent and Shot fire one-off bursts through Emit and
 * Ring. Fires is called each frame with the frame time and streams smoke, flame and embers from
 * damaged buildings. All emission shares one EmitParams struct, overwritten for each particle, and
 * one System.Random. Dispose destroys the root, which takes the three systems with it.
 */
using System;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;
using WarOfTimes.Presentation.World;
using UnityEngine;

namespace WarOfTimes.Presentation.Match
{
    // The battlefield's living detail. All of it is scenery, so none of it reads floating point into
    // the simulation.
    public sealed class MatchVfx : IDisposable
    {
        /// <summary>
        /// Parent of the three systems, so destroying it in Dispose removes them all.
        /// </summary>
        readonly GameObject _root;
        readonly ParticleSystem _fall;    // gravity: sparks, chips, cannon earth
        readonly ParticleSystem _drift;   // rises on its own: dust, smoke, shards
        readonly ParticleSystem _rise;    // rises on its own: flames and the smoke of a burning roof
        /// <summary>
        /// Scratch struct shared by One, Emit and Ring; each of them sets position, velocity, size,
        /// lifetime and colour before every emit, so no value carries over between calls.
        /// </summary>
        ParticleSystem.EmitParams _p;
        /// <summary>
        /// Counts bursts, not particles: it goes up once per Emit or Ring call whatever n is, and
        /// never for One or Fires.
        /// </summary>
        public int PlayedCount;
        /// <summary>
        /// Thresholds on a building's health fraction as a float: below SmokeBelow it smokes, and
        /// below BurnBelow it also burns.
        /// </summary>
        public const float SmokeBelow = .6f;
        public const float BurnBelow = .35f;
        /// <summary>
        /// Unseeded, so effects differ from run to run.
        /// </summary>
        readonly System.Random _rng = new System.Random();

        public MatchVfx(Material material)
        {
            _root = new GameObject("Match effects");
            // A gravity modifier of 1.3 makes sparks and debris drop. The small negative values
            // let dust and fire float upward. The fire system gets drag .35 rather than the
            // default 2.5, so flames keep more of their upward speed.
            _fall  = Make("Sparks and debris", material, 1.3f, false);
            _drift = Make("Dust and shimmer", material, -0.02f, true);
            _rise  = Make("Fire and smoke", material, -0.06f, true, .35f);
        }

        ParticleSystem Make(string name, Material material, float gravity, bool grow, float dragAmount = 2.5f)
        {
            var go = new GameObject(name); go.transform.SetParent(_root.transform, false); go.SetActive(false);
            var ps = go.AddComponent<ParticleSystem>();
            // With emission and shape off, the systems never spawn anything themselves; every
            // particle comes from an explicit Emit call that supplies its own velocity.
            var main = ps.main; main.playOnAwake = false; main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 4000; main.gravityModifier = gravity; main.startSpeed = 0;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var fade = ps.colorOverLifetime; fade.enabled = true;
            var keys = new Gradient();
            // White colour keys leave each particle's start colour untouched, while alpha fades
            // from full to zero over the particle's life; growing systems dip to .8 at 40% of life
            // first.
            keys.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(grow ? .8f : 1, .4f), new GradientAlphaKey(0, 1) });
            fade.color = keys;
            if (grow)
            {
                var m = ps.sizeOverLifetime; m.enabled = true;
                // Size scales from .6 to 1.6 of the start size over life, so smoke and dust swell,
                // and the velocity limit's drag slows them as they go.
                m.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0,.6f,1,1.6f));
                var lim = ps.limitVelocityOverLifetime; lim.enabled = true; lim.drag = dragAmount;
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.SetActive(true); ps.Play();
            return ps;
        }

        static readonly Color Spark = new Color(1f, .86f, .5f);
        static readonly Color Dust = new Color(.62f, .54f, .42f, .7f);
        static readonly Color DarkDust = new Color(.42f, .36f, .30f, .75f);
        static readonly Color Wood = new Color(.45f, .3f, .18f);
        static readonly Color Gold = new Color(1f, .85f, .35f, .9f);
        static readonly Color Stone = new Color(.55f, .55f, .55f, .8f);
        static readonly Color Flash = new Color(1f, .75f, .35f);
        static readonly Color PowderSmoke = new Color(.86f, .85f, .82f, .75f);
        static readonly Color Earth = new Color(.36f, .27f, .18f);
        static readonly Color FireSmoke = new Color(.16f, .14f, .13f, .55f);
        static readonly Color LightSmoke = new Color(.38f, .36f, .34f, .45f);
        static readonly Color FlameHot = new Color(1f, .78f, .3f, .95f);
        static readonly Color FlameRed = new Color(1f, .42f, .1f, .85f);
        static readonly Color Ember = new Color(1f, .6f, .2f);

        public void OnEvent(SimEvent e, Vector3 at)
        {
            switch (e.Type)
            {
                case SimEventType.AttackLanded:
                    // Hits for zero or negative damage show nothing. A hit that is neither melee
                    // nor ranged only shows debris when its target is a building.
                    if (e.Damage.Raw <= 0) return;
                    if (e.Attack == AttackKind.Melee) Emit(_fall, at + Vector3.up * 1.1f, 6, Spark, .5f, 3.5f, .30f, 1.5f, .3f);
                    else if (e.Attack == AttackKind.Ranged) Emit(_drift, at + Vector3.up * .4f, 2, Dust, .9f, .8f, .6f, .3f, .3f);
                    else if (e.TargetIsBuilding)
                    {
                        Emit(_fall,  at + Vector3.up * 1.5f, 10, Wood, .45f, 4.5f, .9f, 3.0f, .8f);
                        Emit(_drift, at + Vector3.up * .8f, 5, DarkDust, 2.2f, 1.2f, 1.4f, .5f, 1f);
                    }
                    break;
                case SimEventType.UnitDied:
                    Emit(_drift, at + Vector3.up * .4f, 6, DarkDust, 1.3f, 1.4f, 1.1f, .4f, .5f);
                    break;
                case SimEventType.BuildingDestroyed:
                    // Collapse dust spreads outward from a circle of radius 4 around the building.
                    Ring(at, 4f, 10, Dust, 1.8f);
                    break;
                case SimEventType.ResourceDepleted:
                    Emit(_drift, at + Vector3.up * 2f, 16, Gold, .7f, 1.2f, 1.6f, 2.2f, 2.5f);
                    break;
                case SimEventType.BuildingFinished:
                    Emit(_drift, at + Vector3.up * .8f, 10, Dust, 2.4f, 1.8f, 1.8f, .6f, 1.5f);
                    break;
            }
        }

        // A shot: muzzle flash and powder smoke, and for a cannon the earth it throws up where it lands.
        public void Shot(int gun, Vector3 from, Vector3 at, bool onBuilding)
        {
            // Aims on the ground plane only. If the horizontal distance is under .1 (squared .01),
            // it faces forward instead of normalizing a near-zero vector.
            var dir = at - from; dir.y = 0f;
            dir = dir.sqrMagnitude > .01f ? dir.normalized : Vector3.forward;
            bool cannon = gun == Guns.Cannon;
            // A cannon's muzzle sits 1 up and 1.6 ahead; any other gun's sits 1.45 up and .9
            // ahead.
            var muzzle = from + Vector3.up * (cannon ? 1f : 1.45f) + dir * (cannon ? 1.6f : .9f);
            Emit(_fall, muzzle, cannon ? 8 : 3, Flash, cannon ? .7f : .35f, cannon ? 3f : 1.5f, .12f, .3f, .1f);
            Emit(_drift, muzzle + dir * .4f, cannon ? 10 : 4, PowderSmoke, cannon ? 2.6f : 1.1f, cannon ? 1.6f : .7f, cannon ? 2.4f : 1.5f, .35f, cannon ? .6f : .2f);
            // Thrown earth appears only where a cannon ball lands on ground, not on a building.
            if (cannon && !onBuilding)
            {
                Emit(_fall, at + Vector3.up * .3f, 14, Earth, .4f, 4f, .9f, 4f, .6f);
                Emit(_drift, at + Vector3.up * .5f, 6, DarkDust, 2.2f, 1.5f, 1.3f, .6f, .8f);
            }
        }

        // Buildings that have seen better days: one below three fifths of its health is dark with
        // smoke, one below about a third has flames burning out of it. A fire the player cannot see
        // is not shown, so the map does not leak where it was standing last seen.
        public void Fires(GameSimulation sim, int viewer, float dt, BuildingRenderer renderer)
        {
            // With no simulation or a non-positive frame time, nothing is emitted.
            if (sim == null || dt <= 0f) return;
            var buildings = sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                // Walls and gates never smoke or burn, nor do dead or unfinished buildings.
                if (!b.Alive || !b.Complete || b.Def.IsWall || b.Def.IsGate) continue;
                var hp = b.HpFraction.ToFloat();
                if (hp >= SmokeBelow) continue;
                // A negative viewer sees every fire. Otherwise the viewer's own buildings always
                // show, and other players' buildings show only when the viewer can see their
                // centre tile.
                if (viewer >= 0 && b.Owner != viewer
                    && !sim.Vision.IsVisible(viewer, sim.Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2))) continue;

                float span = b.Size * TerrainMeshBuilder.TileSize;
                // Smoke starts at least 2 units up, even on low buildings.
                float top = Mathf.Max(2f, renderer.TopOf(sim, b));
                // Scales effects by footprint area relative to a 3-wide building. Size 3 gives 1;
                // size 1 gives .11, clamped to .5; size 5 gives 2.78, clamped to 2.2.
                float scale = Mathf.Clamp(b.Size * b.Size / 9f, .5f, 2.2f);
                var centre = renderer.CentreOf(b.X, b.Y, b.Size);
                // Both values run from 0 at their threshold to 1 at zero health. At hp .3,
                // severity is 1 - .3/.6 = .5 and heat is 1 - .3/.35 ≈ .14.
                float severity = 1f - hp / SmokeBelow;
                bool burning = hp < BurnBelow;
                float heat = burning ? 1f - hp / BurnBelow : 0f;

                // Smoke is continuous; a full destruction has flame scattered over the footprint and
                // a little glowing ash drifting up out of it.
                for (int n = Count((3f + 7f * severity) * scale * dt); n > 0; n--)
                {
                    // The count is a per-second rate times dt. With severity .5, scale 1 and dt
                    // .02, (3 + 3.5) × .02 = .13, so Count returns 1 in about 13% of frames. Puffs
                    // start in the middle 40% of the footprint, and the +.6 on x makes smoke lean
                    // one way.
                    var p = centre + new Vector3(Range(-.2f, .2f) * span, top * Range(.75f, .95f), Range(-.2f, .2f) * span);
                    One(_rise, p, burning ? FireSmoke : LightSmoke, (1.6f + 1.6f * severity) * Mathf.Sqrt(scale),
                        Range(4f, 7f), new Vector3(Range(-.4f, .4f) + .6f, Range(1.6f, 2.6f), Range(-.4f, .4f)));
                }
                if (burning)
                {
                    for (int n = Count((18f + 30f * heat) * scale * dt); n > 0; n--)
                    {
                        var p = centre + new Vector3(Range(-.3f, .3f) * span, top * Range(.55f, .95f), Range(-.3f, .3f) * span);
                        // Flames pick hot or red colours at even odds and live only .4 to .8
                        // seconds, so they stay close to the roof.
                        One(_rise, p, Range(0f, 1f) < .5f ? FlameHot : FlameRed, Range(.8f, 1.6f) * Mathf.Sqrt(scale),
                            Range(.4f, .8f), new Vector3(Range(-.3f, .3f), Range(2.5f, 4f), Range(-.3f, .3f)));
                    }
                    for (int n = Count((3f + 5f * heat) * scale * dt); n > 0; n--)
                    {
                        var p = centre + new Vector3(Range(-.3f, .3f) * span, top * Range(.7f, 1f), Range(-.3f, .3f) * span);
                        // Embers are tiny and spread sideways much more widely than the flames.
                        One(_rise, p, Ember, Range(.08f, .15f), Range(1.6f, 2.8f), new Vector3(Range(-1.2f, 1.2f), Range(3f, 5.5f), Range(-1.2f, 1.2f)));
                    }
                }
            }
        }

        // Rounds the rate to a whole count without carrying it over: no dependence on the emit order.
        int Count(float expected) { int n = (int)expected; return n + (Range(0f, 1f) < expected - n ? 1 : 0); }

        /// <summary>
        /// Emits exactly one particle with the given values, with no jitter and no change to
        /// PlayedCount.
        /// </summary>
        void One(ParticleSystem ps, Vector3 at, Color colour, float size, float life, Vector3 velocity)
        {
            _p.position = at; _p.velocity = velocity;
            _p.startSize = size; _p.startLifetime = life; _p.startColor = colour;
            ps.Emit(_p, 1);
        }

        void Emit(ParticleSystem ps, Vector3 at, int n, Color colour, float size, float speed, float life, float up, float spread)
        {
            // Each particle starts within a sphere of radius spread, moves at a random velocity
            // inside a sphere of radius speed plus a fixed upward part, and gets size and lifetime
            // varied by ±30%.
            PlayedCount++;
            for (int i = 0; i < n; i++)
            {
                _p.position = at + RandomInSphere() * spread;
                _p.velocity = RandomInSphere() * speed + Vector3.up * up;
                _p.startSize = size * Range(.7f, 1.3f);
                _p.startLifetime = life * Range(.7f, 1.3f);
                _p.startColor = colour;
                ps.Emit(_p, 1);
            }
        }

        void Ring(Vector3 at, float radius, int n, Color colour, float size)
        {
            PlayedCount++;
            for (int i = 0; i < n; i++)
            {
                // Angles are evenly spaced with ±.1 radian jitter; with n = 10 they sit about 36°
                // apart.
                float a = i * Mathf.PI * 2f / n + Range(-.1f, .1f);
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                _p.position = at + dir * radius + Vector3.up * .5f;
                _p.velocity = dir * Range(1f, 2f) + Vector3.up * .4f;
                _p.startSize = size * Range(.7f, 1.3f);
                _p.startLifetime = Range(1f, 1.6f);
                _p.startColor = colour;
                // Ring always emits on the drift system, whatever the caller's other effects use.
                _drift.Emit(_p, 1);
            }
        }

        Vector3 RandomInSphere()
        {
            Vector3 v;
            // Rejection sampling: a point in the cube is kept only if it falls inside the unit
            // sphere, which happens about 52% of the time.
            do { v = new Vector3(Range(-1, 1), Range(-1, 1), Range(-1, 1)); } while (v.sqrMagnitude > 1);
            return v;
        }

        /// <summary>
        /// Uniform in [a, b), since NextDouble never returns 1.
        /// </summary>
        float Range(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, and the child systems go with the
        /// root.
        /// </summary>
        public void Dispose() { if (_root != null) UnityEngine.Object.Destroy(_root); }
    }
}
