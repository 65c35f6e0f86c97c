using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace WarOfTimes.Presentation.Stress
{
    // The fast path: one GraphicsBuffer holding every visible unit, one instanced draw per
    // LOD. CPU work per frame is a frustum-cull loop over N (a plane dot-test — no matrix transform)
    // plus a tiny SetData; the mesh never transforms on the CPU and nothing is per-GameObject.
    public sealed class InstancedUnitRenderer : System.IDisposable
    {
        struct UnitInstance
        {
            public Vector4 PosYaw;   // xyz position, w = yaw
            public Vector4 Color;    // rgb team colour
            public Vector4 Anim;     // x phase, y stride, z scale
        }

        sealed class Lod
        {
            public Mesh Mesh;
            public GraphicsBuffer Buffer;
            public UnitInstance[] Data;
            public int Count;
            public readonly MaterialPropertyBlock Props = new MaterialPropertyBlock();
        }

        readonly Material _material;
        readonly Lod _near, _far; // split by camera distance
        readonly Color[] _teamColors;
        readonly byte[] _owner;
        readonly float[] _scale;
        readonly Plane[] _planes = new Plane[6];
        readonly Bounds _bounds;
        readonly float _lodDistanceSq;
        public int LastVisible { get; private set; }

        public InstancedUnitRenderer(Mesh nearMesh, Mesh farMesh, Material material, byte[] owner,
            byte[] kind, int count, Color[] teamColors, Bounds worldBounds, float lodDistance = 110f)
        {
            _material = material;
            _teamColors = teamColors;
            _owner = owner;
            _bounds = worldBounds;
            _lodDistanceSq = lodDistance * lodDistance;
            _scale = new float[count];
            for (var i = 0; i < count; i++) _scale[i] = kind[i] == 2 ? 1.25f : 1f;
            _near = MakeLod(nearMesh, count);
            _far = MakeLod(farMesh, count);
        }

        static Lod MakeLod(Mesh mesh, int capacity)
        {
            var lod = new Lod
            {
                Mesh = mesh,
                Data = new UnitInstance[capacity],
                Buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity,
                    Marshal.SizeOf<UnitInstance>()),
            };
            lod.Props.SetBuffer("_Instances", lod.Buffer);
            return lod;
        }

        public void Render(UnitViewState view, Camera camera)
        {
            // Positions are at ground level: test a point 1.1u up with 1.3u of slack, and pad the
            // planes, so units don't pop out at the frame edges.
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            const float feet = -1.3f;
            for (var p = 0; p < 6; p++) _planes[p].distance += 6f; // pad 6u
            var camPos = camera.transform.position;
            _near.Count = 0;
            _far.Count = 0;
            for (var i = 0; i < view.Count; i++)
            {
                var pos = view.Interpolated[i];
                var testPoint = pos + new Vector3(0, 1.1f, 0);
                var visible = true;
                for (var p = 0; p < 6; p++) if (_planes[p].GetDistanceToPoint(testPoint) < feet) { visible = false; break; }
                if (!visible) continue;
                var far = (pos - camPos).sqrMagnitude >= _lodDistanceSq;
                var lod = far ? _far : _near;
                var c = _teamColors[_owner[i] % _teamColors.Length];
                lod.Data[lod.Count++] = new UnitInstance
                {
                    PosYaw = new Vector4(pos.x, pos.y, pos.z, view.Yaw[i]),
                    Color = new Vector4(c.r, c.g, c.b, 1),
                    Anim = new Vector4(view.Phase[i], view.Stride[i], _scale[i], 0),
                };
            }
            LastVisible = _near.Count + _far.Count;
            Draw(_near);
            Draw(_far);
        }

        void Draw(Lod lod)
        {
            if (lod.Count == 0) return;
            lod.Buffer.SetData(lod.Data, 0, 0, lod.Count);
            var rp = new RenderParams(_material)
            {
                worldBounds = _bounds,
                matProps = lod.Props,
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
            };
            Graphics.RenderMeshPrimitives(ref rp, lod.Mesh, 0, lod.Count);
        }

        public void Dispose()
        {
            _near.Buffer?.Release();
            _far.Buffer?.Release();
        }
    }
}
