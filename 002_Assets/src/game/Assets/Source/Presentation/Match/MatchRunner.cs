/*
 * Runs scripted trailer shots instead of normal play. StartTrailer blocks rig input, creates a
 * Cinemachine camera with Perlin noise, forces cut blends, raises render quality and picks a shot
 * by the environment id. PlayTrailerShot replaces the previous shot's views with a freshly built
 * match and its renderers, applies a lighting look, and lets the shot aim the camera.
 * UpdateTrailer then steps the simulation in fixed turns while the shot's Direct code drives the
 * internal T-prefixed primitives every frame. A finished shot restarts when no id was requested;
 * otherwise its clock is parked at negative infinity so it never finishes again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WarOfTimes.AI;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.Match {
    public sealed partial class MatchRunner:MonoBehaviour {
        /// <summary>
        /// Null or empty when no shot was requested; then the first shot plays and loops, and
        /// playback starts without waiting for TrailerGo.
        /// </summary>
        public static string TrailerShotId=>
            Environment.GetEnvironmentVariable("WOT_TRAILER_SHOT");

        /// <summary>
        /// True from PlayTrailerShot until DropTrailerView clears the shot's match.
        /// </summary>
        private bool TrailerOn => _tmatch != null;
        private void StartTrailer() {
            _tsun=GameObject.Find("Sun")?.GetComponent<Light>();
            _tvolume=FindAnyObjectByType<Volume>();
            _rig.InputBlocked=true;
            var go=new GameObject("Trailer camera");
            _tcam=go.AddComponent<CinemachineCamera>();
            _tcam.Lens=LensSettings.Default;
            _tcam.Lens.FieldOfView=40;
            _tcam.Lens.NearClipPlane=0.3f;
            _tcam.Lens.FarClipPlane=4000;
            _tnoise=go.AddComponent<CinemachineBasicMultiChannelPerlin>();
            _tnoise.NoiseProfile=trailerNoise;
            // Noise starts silent; TCam sets the gain each time a shot positions the camera.
            _tnoise.AmplitudeGain=0;
            var brain=viewCamera.GetComponent<CinemachineBrain>();
            // A zero-length cut means camera changes take effect on the next frame instead of
            // blending; the brain is optional.
            if(brain!=null)
                brain.DefaultBlend=new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut,0f);
            // Beauty render: only a runtime pipeline copy is changed, never the asset on disk.
            var pipe=QualitySettings.renderPipeline as UniversalRenderPipelineAsset;
            // Render quality is only raised when the pipeline's name ends with "(settings)"; any
            // other pipeline only triggers the warning. Setting WOT_TRAILER_SHADOWS to "0" turns
            // shadows off, and any other value gives a 70-unit shadow distance.
            if(pipe!=null&&pipe.name.EndsWith("(settings)")) {
                pipe.renderScale=1;
                pipe.msaaSampleCount=1;
                pipe.shadowCascadeCount=4;
                pipe.mainLightShadowmapResolution=4096;
                pipe.shadowDistance=Environment.GetEnvironmentVariable("WOT_TRAILER_SHADOWS")=="0"
                    ?0:70;
            } else
                Debug.LogWarning(
                    "[Trailer] no runtime pipeline copy: render settings left as they are");
            var add=viewCamera.GetUniversalAdditionalCameraData();
            add.antialiasing=AntialiasingMode.TemporalAntiAliasing;
            add.antialiasingQuality=AntialiasingQuality.High;
            var id = TrailerShotId;
            var shots = TrailerShots();
            // An unknown or absent id falls back to the first shot in the list.
            _tshot = shots.Find(s => s.Id == id) ?? shots[0];
            PlayTrailerShot(_tshot);
        }

        /// Fresh world + camera for one shot.
        private void PlayTrailerShot(TrailerShot shot) {
            DropTrailerView();
            var sw=System.Diagnostics.Stopwatch.StartNew();
            // Clearing per shot lets TOnce keys fire again on a replay and keeps orders queued by
            // the previous shot from reaching this match.
            _tFired.Clear();
            _tOrders.Clear();
            _tSpeed=1;
            var m=shot.Build(this);
            // Per-shot orders ride through the bots this turn and are
            // consumed once: only a player's own scripted moves are
            // mixed in; every other id is left alone.
            m.Script=(s,p)=>{
                List<Command> extra=null;
                // Walking backwards keeps RemoveAt from skipping entries, and Insert(0) restores
                // queue order. With queued A(p1), B(p2), C(p1), player p1 gets [A, C] and B waits
                // for p2. A player with no orders gets null.
                for(int i=_tOrders.Count-1;i>=0;i--)
                    if(_tOrders[i].Player==p) {
                        (extra??=new List<Command>()).Insert(0,_tOrders[i]);
                        _tOrders.RemoveAt(i);
                    }
                return extra;
            };
            _tmatch=m;
            _sim=m.Sim;
            _world=new WorldView(_sim.Map,terrainMaterial,waterMaterial,propMaterial,transform);
            _world.ApplyTerrainEdits(_sim.Placement.TerrainEdits);
            _units=new UnitRenderer(_sim.Units,unitMaterial,ringMaterial){
                Sim=_sim,NoHealthBars=true};
            _units.Capture(_sim.Units);_units.Capture(_sim.Units);
            _buildings=new BuildingRenderer(_sim.Data,unitMaterial,_world.GroundHeight,ringMaterial);
            _vfx?.Dispose();
            _vfx=vfxMaterial!=null?new MatchVfx(vfxMaterial):null;
            _audio?.Dispose();
            // The audio is given the same -1 player id that the feed capture uses, and the listed
            // sounds are muted for the trailer.
            _audio=new MatchAudio(viewCamera,_rig,() => -1,() => _sim){
                Muted=new HashSet<string>{"destroyed_stone","destroyed_wall",
                    "depleted_stone","ram_stone"}};
            _feed.Clear();
            _rig.Configure(new Rect(0,0,_world.WorldSize,_world.WorldSize),_world.GroundHeight);
            _clock=0;
            // Start 1.5 s before shot-relative zero so camera work
            // authored at t=0 catches the first frame.
            _tTime=-TrailerPreroll;
            FogView.Disable();
            ApplyLook(shot.Look);
            // Only an explicitly requested shot waits; a looping shot starts playing immediately.
            _tWaiting=!string.IsNullOrEmpty(TrailerShotId);
            TrailerGo=false;
            Debug.Log($"[Trailer] shot {shot.Id} staged in {sw.ElapsedMilliseconds} ms "+
                $"(seed {_sim.Settings.Map.Seed}, turn {_sim.Turn})");
            shot.Direct(this,_tTime);
            TrailerReady?.Invoke(shot.Id);
        }

        /// Copies the trailer camera's pose and lens onto the view camera.
        private void TrailerCameraToShot() {
            if(_tcam==null)return;
            viewCamera.transform.SetPositionAndRotation(
                _tcam.transform.position,_tcam.transform.rotation);
            viewCamera.fieldOfView=_tcam.Lens.FieldOfView;
        }

        /// Throws away the previous shot's presentation: the world is
        /// destroyed explicitly, the other views go by reference.
        private void DropTrailerView() {
            // Does nothing when no shot is active. The VFX and audio objects are not touched here;
            // PlayTrailerShot disposes and replaces them.
            if(_tmatch==null)return;
            _world?.Destroy();
            _world=null;_feed.Clear();
            _units=null;_buildings=null;
            _sim=null;_tmatch=null;
        }

        private void UpdateTrailer(float dt) {
            if(_tmatch==null)return;
            // While waiting, neither the simulation nor _tTime advances, so the camera stays on
            // the pre-roll frame.
            if(_tWaiting) {
                if(!TrailerGo) {
                    // Keep the camera on the shot until playback starts.
                    _tshot.Direct(this,_tTime);
                    return;
                }
                _tWaiting=false;
            }
            // Simulation time is scaled by _tSpeed, but _tTime later advances by the unscaled dt,
            // so the shot timeline keeps real time whatever the speed. Example with a 0.1 s turn:
            // if _clock reaches 0.55, four turns run, 0.15 remains, and the clamp below cuts it to
            // 0.1. This way a slow frame never builds up a backlog.
            float wall=dt*_tSpeed,dtT=TurnMs/1000f;
            _clock+=wall;
            for(int t=0;t<4&&_clock>=dtT;t++) {
                _clock-=dtT;
                var tb=_tmatch.Think();
                _tmatch.Advance(tb);
                // The feed and the unit positions are captured after every turn, so each
                // interpolation step sees every state the simulation passed through.
                _feed.Capture(_sim,-1,dtT,_world.GroundHeight);
                _units.Capture(_sim.Units);
            }
            if(_clock>dtT)_clock=dtT;
            _tTime+=dt;
            _tshot.Direct(this,_tTime);
            // The 0.25 s margin lets the final authored camera frame render before the shot is
            // reported finished.
            if(_tTime>=_tshot.Seconds+0.25f) {
                Debug.Log("[Trailer] shot "+_tshot.Id+" finished");
                TrailerFinished?.Invoke(_tshot.Id);
                if(string.IsNullOrEmpty(TrailerShotId))PlayTrailerShot(_tshot);
                else _tTime=float.NegativeInfinity;
            }
        }

        /// Shot primitives. The camera is lifted clear of the water and
        /// of the ground around its position.
        internal void TCam(Vector3 pos,Vector3 look,float fov=40,
            float shake=0,float dutch=0) {
            // Samples a 3×3 grid at 2-unit spacing around the camera, from offset (-2,-2) at s=0
            // to (2,2) at s=8. It keeps the highest ground height or the water level, and the
            // camera is lifted to at least 1.3 units above that value.
            float floor=TerrainMeshBuilder.WaterLevel;
            for(int s=0;s<9;s++)floor=Mathf.Max(floor,
                Ground(pos.x+(s%3-1)*2,pos.z+(s/3-1)*2));
            pos.y=Mathf.Max(pos.y,floor+1.3f);
            _tcam.transform.SetPositionAndRotation(
                pos,Quaternion.LookRotation(look-pos,Vector3.up));
            _tcam.Lens.FieldOfView=fov;
            _tcam.Lens.Dutch=dutch;
            _tnoise.AmplitudeGain=shake;
            // A shaking camera also gets a faster noise frequency, 1.2 instead of 1.
            _tnoise.FrequencyGain=shake>0?1.2f:1;
            _tLook=look;
            // Focus follows the framed subject.
            float dist=Vector3.Distance(pos,look);
            var dir=look-pos;
            // The gameplay rig is snapped to the look point at a distance of at least 20. Its yaw
            // in degrees comes from atan2(x, z) of the view direction, so it faces the same way as
            // the trailer camera.
            _rig.SnapTo(look,Mathf.Max(20,dist),Mathf.Atan2(dir.x,dir.z)*Mathf.Rad2Deg);
            if(_tvolume!=null&&_tvolume.profile.TryGet(out DepthOfField dof))
                dof.focusDistance.value=dist;
        }
        internal void TSpeed(float s) {_tSpeed=s;}
        /// True once per key, the first frame t reaches at.
        internal bool TOnce(string key,float t,float at) {
            // The check fires on the first call with t ≥ at, even if that frame skipped past at. A
            // key stays spent until the next PlayTrailerShot clears _tFired.
            if(t<at||_tFired.Contains(key))return false;
            _tFired.Add(key);return true;
        }
        /// Queue a scripted command; it is sent to the bots with the
        /// next turn and then forgotten.
        internal void TOrder(Command c) {_tOrders.Add(c);}
        internal GameSimulation TSim => _sim;
        internal float Ground(float x,float z) => _world.GroundHeight(x,z);
        /// <summary>
        /// Tile coordinates are scaled by TileSize; the height is 0 when no world is built.
        /// </summary>
        internal Vector3 TileWorld(float tx,float ty) {
            float s=TerrainMeshBuilder.TileSize;
            float wx=tx*s,wz=ty*s;
            return new Vector3(wx,_world!=null?_world.GroundHeight(wx,wz):0,wz);
        }
        internal Vector3 UnitWorld(int u) => _units.Position[u];
        internal Vector3 Centroid(IReadOnlyList<int> units,Vector3 fallback) {
            var c=Vector3.zero;int n=0;
            foreach(int u in units)
                if(u>=0&&u<_sim.Units.Count&&_sim.Units.Alive[u]) {
                    c+=_units.Position[u];n++;
                }
            return n>0?c/n:fallback;
        }
        /// <summary>
        /// Each look sets the sun, the trilight ambient colours, the fog and the grading values.
        /// Any value not matched by a case uses the default branch. The sun's rotation is built as
        /// Euler(elevation, azimuth, 0).
        /// </summary>
        private void ApplyLook(TrailerLook look) {
            float sunElev,sunAz,sunInt,fogD,temp,sat,con,exp;
            Color sunCol,sky,eq,gnd,fogC;
            switch(look) {
                case TrailerLook.Dawn:
                    sunElev=22;sunAz=-70;sunCol=new Color(1f,0.76f,0.52f);sunInt=2.0f;
                    sky=new Color(0.72f,0.70f,0.80f);
                    eq=new Color(0.78f,0.64f,0.54f);gnd=new Color(0.34f,0.28f,0.22f);
                    fogD=0.0022f;fogC=new Color(0.90f,0.76f,0.62f);
                    temp=16;sat=8;con=12;exp=0.35f;
                    break;
                case TrailerLook.Afternoon:
                    sunElev=32;sunAz=-40;sunCol=new Color(1f,0.88f,0.70f);sunInt=1.45f;
                    sky=new Color(0.56f,0.63f,0.72f);
                    eq=new Color(0.50f,0.48f,0.42f);gnd=new Color(0.26f,0.23f,0.18f);
                    fogD=0.0016f;fogC=new Color(0.78f,0.78f,0.74f);
                    temp=12;sat=10;con=16;exp=0.05f;
                    break;
                case TrailerLook.Overcast:
                    sunElev=50;sunAz=-20;sunCol=new Color(0.86f,0.88f,0.92f);sunInt=0.95f;
                    sky=new Color(0.55f,0.58f,0.62f);
                    eq=new Color(0.47f,0.47f,0.47f);gnd=new Color(0.22f,0.21f,0.20f);
                    fogD=0.0030f;fogC=new Color(0.62f,0.63f,0.64f);
                    temp=-6;sat=-22;con=22;exp=0f;
                    break;
                default:
                    sunElev=40;sunAz=-30;sunCol=new Color(0.95f,0.82f,0.66f);sunInt=1.0f;
                    sky=new Color(0.52f,0.50f,0.50f);
                    eq=new Color(0.48f,0.44f,0.40f);gnd=new Color(0.22f,0.20f,0.18f);
                    fogD=0.0036f;fogC=new Color(0.62f,0.56f,0.50f);
                    temp=6;sat=-14;con=24;exp=0f;
                    break;
            }
            if(_tsun!=null) {
                _tsun.transform.rotation=Quaternion.Euler(sunElev,sunAz,0);
                _tsun.color=sunCol;_tsun.intensity=sunInt;
                _tsun.shadows=LightShadows.Soft;
            }
            RenderSettings.ambientMode=AmbientMode.Trilight;
            RenderSettings.ambientSkyColor=sky;
            RenderSettings.ambientEquatorColor=eq;
            RenderSettings.ambientGroundColor=gnd;
            RenderSettings.fog=fogD>0;
            RenderSettings.fogMode=FogMode.ExponentialSquared;
            RenderSettings.fogDensity=fogD;
            RenderSettings.fogColor=fogC;
            // Matching the background to the fog colour hides the edge where distant geometry
            // fades out.
            viewCamera.backgroundColor=fogC;
            // Lighting and fog are applied even without a volume; the grading overrides only apply
            // when the volume's profile contains those components.
            if(_tvolume==null)return;
            var prof=_tvolume.profile;
            if(prof.TryGet(out WhiteBalance wb))wb.temperature.Override(temp);
            if(prof.TryGet(out ColorAdjustments ca)) {
                ca.saturation.Override(sat);
                ca.contrast.Override(con);
                ca.postExposure.Override(exp);
            }
        }
    }
}
