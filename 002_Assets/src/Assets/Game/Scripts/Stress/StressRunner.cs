using UnityEngine;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim.Spike;

namespace WarOfTimes.Presentation.Stress
{
    /// <summary>
    /// The stress scene: the Spike's stress world (every player's army crossing an obstacle map,
    /// 1,600 units) stepped in real time and drawn by one of the two unit renderers, so the
    /// instanced path can be measured against the GameObject baseline on the same units.
    /// </summary>
    public sealed class StressRunner : MonoBehaviour
    {
        [SerializeField] private Material groundMaterial;
        [SerializeField] private Material obstacleMaterial;
        /// <summary>The instanced unit shader, or, for the baseline, a lit template tinted per team.</summary>
        [SerializeField] private Material unitMaterial;
        [SerializeField] private bool instanced = true;
        [SerializeField] private Camera viewCamera;

        /// <summary>Ticks run in one frame at most: a stall must not buy a burst of backlog.</summary>
        private const int MaxTicksPerFrame = 4;

        private StressScenario _scenario;
        private UnitViewState _view;
        private InstancedUnitRenderer _instancedUnits;
        private GameObjectUnitRenderer _objectUnits;
        private float _tickSeconds;
        private float _clock;

        private void Start()
        {
            if (viewCamera == null) viewCamera = Camera.main;
            _scenario = new StressScenario(new StressSettings());
            var world = _scenario.World;
            _tickSeconds = 1f / _scenario.Settings.TicksPerSecond;
            MapView.Build(world.Grid, groundMaterial, obstacleMaterial, transform);

            var colours = new Color[_scenario.Settings.Players];
            for (int p = 0; p < colours.Length; p++) colours[p] = TeamColours.For(p);
            float size = world.Grid.WorldWidth.ToFloat();
            if (instanced)
                _instancedUnits = new InstancedUnitRenderer(SoldierMesh.Build(2), SoldierMesh.Build(), unitMaterial,
                    world.Owner, world.Kind, world.Count, colours,
                    new Bounds(new Vector3(size / 2f, 2f, size / 2f), new Vector3(size, 4f, size)));
            else
                _objectUnits = new GameObjectUnitRenderer(SoldierMesh.Build(), unitMaterial, world.Owner, world.Kind,
                    world.Count, colours);

            // Seated where they stand, not walked in from the origin.
            _view = new UnitViewState(world.Count);
            _view.Capture(world);
            _view.Capture(world);
            _view.Interpolate(1f, 0f);

            var rig = viewCamera.GetComponent<RtsCamera>();
            if (rig == null) rig = viewCamera.gameObject.AddComponent<RtsCamera>();
            rig.Configure(new Rect(0f, 0f, size, size), (x, z) => 0f);
            rig.SnapTo(new Vector3(size / 2f, 0f, size / 2f), 260f, 0f);
        }

        private void Update()
        {
            _clock += Time.deltaTime;
            for (int t = 0; t < MaxTicksPerFrame && _clock >= _tickSeconds; t++)
            {
                _clock -= _tickSeconds;
                _scenario.Step();
                _view.Capture(_scenario.World);
            }
            if (_clock > _tickSeconds) _clock = _tickSeconds;

            _view.Interpolate(_clock / _tickSeconds, Time.deltaTime);
            if (_instancedUnits != null) _instancedUnits.Render(_view, viewCamera);
            else _objectUnits.Render(_view);
        }

        private void OnDestroy()
        {
            _instancedUnits?.Dispose();
            _objectUnits?.Dispose();
        }
    }
}
