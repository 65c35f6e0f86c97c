/*
 * Builds one GameObject per unit under a shared root, each with a mesh and a per-team material
 * copy, then moves them every frame from interpolated view state. Team materials are created once
 * and shared among units. Render indexes units by view position, so view.Count must not exceed the
 * constructed count. Dispose destroys the root and with it every unit object.
 */
using UnityEngine;

namespace WarOfTimes.Presentation.Stress
{
    // The baseline: one normal GameObject per unit, MeshFilter+MeshRenderer+
    // transform. This is what a designer would build "normally". It exists to be beaten.
    public sealed class GameObjectUnitRenderer : System.IDisposable
    {
        readonly Transform[] _units;
        readonly GameObject _root;

        public GameObjectUnitRenderer(Mesh mesh, Material litTemplate, byte[] owner, byte[] kind,
            int count, Color[] teamColors)
        {
            _root = new GameObject("Units (GameObjects)");
            var mats = new Material[teamColors.Length];
            for (var t = 0; t < teamColors.Length; t++)
            {
                mats[t] = new Material(litTemplate) { name = "Team " + t };
                mats[t].SetColor("_BaseColor", teamColors[t]);
            }
            _units = new Transform[count];
            for (var i = 0; i < count; i++)
            {
                var go = new GameObject("Unit " + i);
                go.transform.SetParent(_root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                // Owner ids wrap by team count: owner 5 with 4 colours uses the "Team 1" material.
                r.sharedMaterial = mats[owner[i] % mats.Length];
                if (kind[i] == 2) go.transform.localScale = Vector3.one * 1.25f;
                _units[i] = go.transform;
            }
        }
        public void Render(UnitViewState view)
        {
            // Yaw is in radians and is converted to degrees for a rotation about Y only.
            for (var i = 0; i < view.Count; i++)
                _units[i].SetPositionAndRotation(view.Interpolated[i],
                    Quaternion.Euler(0, view.Yaw[i] * Mathf.Rad2Deg, 0));
        }
        public void Dispose() => Object.Destroy(_root);
    }
}
