/*
 * An orbiting strategy camera rig: each frame, input from a runtime-built action map nudges target
 * focus, yaw and distance, and the current values ease toward those targets before Apply turns
 * them into the transform. Configure supplies the focus bounds and a ground-height function; until
 * it is called, focus is neither clamped nor made to follow the terrain. SnapTo sets current and
 * target values together, so it jumps with no easing. Pitch and a strategic blend are derived from
 * distance, and the blend is published as a global shader float. A short right-click raises an
 * event, while a right-drag pans by keeping the grabbed ground point under the cursor.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using WarOfTimes.Presentation.Settings;

namespace WarOfTimes.Presentation.World
{
    [RequireComponent(typeof(Camera))]
    public sealed class RtsCamera : MonoBehaviour
    {
        /// <summary>
        /// Cached shader property ID; Apply writes StrategicBlend to it on every call.
        /// </summary>
        public static readonly int StrategicId = Shader.PropertyToID("_WoTStrategic");

        [SerializeField] private float minDistance = 25f;
        [SerializeField] private float maxDistance = 1300f;
        /// <summary>Elevation override in degrees (for flyover); negative keeps the rig.</summary>
        public float PitchOverride = -1f;
        /// <summary>
        /// StrategicFor ramps from 0 here to 1 at strategicFull, e.g. distance 610 gives
        /// InverseLerp 0.5, and SmoothStep of 0.5 is 0.5.
        /// </summary>
        [SerializeField] private float strategicStart = 420f;
        [SerializeField] private float strategicFull = 800f;
        /// <summary>
        /// Compared squared against the pointer offset, so 6 pixels becomes 36.
        /// </summary>
        [SerializeField] private float dragThresholdPixels = 6f;
        [SerializeField] private float rotateSpeed = 90f;
        /// <summary>
        /// Used as t = 1 - exp(-smoothing * dt), which is frame-rate independent; at 60 fps this is
        /// about 0.18 of the remaining gap per frame.
        /// </summary>
        [SerializeField] private float smoothing = 12f;

        /// <summary>While set, the camera ignores input.</summary>
        public bool InputBlocked;

        /// <summary>
        /// Carries the screen position where the right button was released without dragging.
        /// </summary>
        public event Action<Vector2> RightClicked;

        private Camera _camera;
        /// <summary>
        /// Takes world x and z and returns ground height.
        /// </summary>
        private Func<float, float, float> _groundHeight;
        /// <summary>
        /// Rect x maps to world x and Rect y maps to world z; a zero width disables clamping.
        /// </summary>
        private Rect _bounds;

        /// <summary>
        /// Input only writes the _target fields; Update eases the current fields toward them.
        /// </summary>
        private Vector3 _focus;
        private Vector3 _targetFocus;
        private float _distance = 140f;
        private float _targetDistance = 140f;
        private float _yaw;
        private float _targetYaw;
        public float StrategicBlend { get; private set; }

        public Vector3 Focus => _focus;
        public float Distance => _distance;
        public float Yaw => _yaw;
        public float Pitch { get; private set; }

        private InputActionMap _map;
        private InputAction _move;
        private InputAction _rotate;
        private InputAction _zoom;
        private InputAction _resetNorth;
        private InputAction _panButton;
        private InputAction _rotateButton;
        private InputAction _pointer;

        private bool _rightDown;
        private bool _panning;
        private Vector2 _rightDownPos;
        private Vector2 _lastPointer;
        /// <summary>
        /// World point under the cursor when the drag passed the threshold; panning keeps it under
        /// the cursor.
        /// </summary>
        private Vector3 _grabPoint;

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            CreateActions();
        }

        private void OnEnable() => _map?.Enable();
        private void OnDisable() => _map?.Disable();

        private void CreateActions()
        {
            _map = new InputActionMap("Camera");
            _move = _map.AddAction("Move");
            // Two composites feed the same action, so the configurable keys and the arrow keys
            // both move the camera.
            _move.AddCompositeBinding("2DVector")
                .With("Up", KeyPath(GameAction.CameraUp))
                .With("Down", KeyPath(GameAction.CameraDown))
                .With("Left", KeyPath(GameAction.CameraLeft))
                .With("Right", KeyPath(GameAction.CameraRight));
            _move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");

            _rotate = _map.AddAction("Rotate", binding: null);
            // RotateRight drives the negative side, so it lowers yaw.
            _rotate.AddCompositeBinding("1DAxis")
                .With("Negative", KeyPath(GameAction.RotateRight))
                .With("Positive", KeyPath(GameAction.RotateLeft));

            _zoom = _map.AddAction("Zoom", binding: "<Mouse>/scroll/y");
            _resetNorth = _map.AddAction("ResetNorth", type: InputActionType.Button,
                binding: KeyPath(GameAction.ResetNorth));
            _resetNorth.AddBinding("<Keyboard>/backspace");

            _panButton = _map.AddAction("PanDrag", type: InputActionType.Button, binding: "<Mouse>/rightButton");
            _rotateButton = _map.AddAction("RotateDrag", type: InputActionType.Button, binding: "<Mouse>/middleButton");
            _pointer = _map.AddAction("Pointer", binding: "<Pointer>/position");

            _map.Enable();
        }

        /// <summary>
        /// Uses the live keyboard's control name when a keyboard exists and a key is bound;
        /// otherwise it falls back to the lowercased enum name.
        /// </summary>
        private static string KeyPath(GameAction a)
        {
            var key = KeyBindings.Get(a);
            var name = Keyboard.current != null && key != Key.None
                ? Keyboard.current[key].name
                : key.ToString().ToLowerInvariant();
            return "<Keyboard>/" + name;
        }

        /// <summary>Rebind action sets after the key table changes.</summary>
        public void RebuildKeys()
        {
            // Key paths are baked in when the map is built, so a changed key table needs a fresh
            // map; the old one is disabled and disposed first.
            _map?.Disable();
            _map?.Dispose();
            CreateActions();
        }

        public void Configure(Rect bounds, Func<float, float, float> groundHeight)
        {
            _bounds = bounds;
            _groundHeight = groundHeight;
        }

        public void SnapTo(Vector3 focus, float distance, float yaw)
        {
            // Height is floored at water level; Apply then keeps easing focus.y toward the same
            // value.
            _targetFocus = _focus = ClampFocus(focus);
            if (_groundHeight != null)
                _focus.y = _targetFocus.y = Mathf.Max(_groundHeight(_focus.x, _focus.z), TerrainMeshBuilder.WaterLevel);
            _targetDistance = _distance = Mathf.Clamp(distance, minDistance, maxDistance);
            _targetYaw = _yaw = yaw;
            Apply();
        }

        private void Update()
        {
            // Unscaled time keeps the camera working when the time scale is zero, and the 0.1 s
            // cap stops a long frame from jumping the camera.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var pointer = _pointer.ReadValue<Vector2>();

            if (InputBlocked)
            {
                // Keeps the middle-drag delta from jumping when input resumes; Apply is skipped,
                // so the transform stays where it is.
                _lastPointer = pointer;
                return;
            }

            // Runs first so _panning is current before the keyboard move below checks it.
            HandleRightButton(pointer);

            // Move (frame-rate independent; scaled with zoom distance)
            var move = _move.ReadValue<Vector2>();
            if (move != Vector2.zero && !_panning)
            {
                // Rotates the key vector by yaw so forward follows the camera heading; speed
                // scales with distance, e.g. 154 units/s at distance 140.
                var forward = Quaternion.Euler(0, _targetYaw, 0) * new Vector3(move.x, 0, move.y);
                _targetFocus += forward * (_targetDistance * 1.1f * dt);
            }

            // Rotate: keys then middle-drag; zoom wheel; BackSpace north
            _targetYaw += _rotate.ReadValue<float>() * rotateSpeed * dt;
            // 0.3 degrees of yaw per horizontal pixel of middle-drag.
            if (_rotateButton.IsPressed())
                _targetYaw += (pointer.x - _lastPointer.x) * 0.3f;
            if (_resetNorth.WasPressedThisFrame())
                _targetYaw = Mathf.Round(_targetYaw / 360f) * 360f;

            var scroll = _zoom.ReadValue<float>();
            // Only the sign counts: scrolling up multiplies distance by 0.87 (140 to 121.8), and
            // scrolling down divides by 0.87.
            if (scroll != 0)
                _targetDistance = Mathf.Clamp(
                    _targetDistance * Mathf.Pow(0.87f, Mathf.Sign(scroll)),
                    minDistance, maxDistance);

            _targetFocus = ClampFocus(_targetFocus);
            // Height is not driven by input; Apply handles it.
            _targetFocus.y = _focus.y;

            // Shared smoothing for rig and moves alike; panning stays direct.
            var t = 1f - Mathf.Exp(-smoothing * dt);
            // Panning bypasses easing so the grabbed point stays exactly under the cursor.
            _focus = _panning ? _targetFocus : Vector3.Lerp(_focus, _targetFocus, t);
            _distance = Mathf.Lerp(_distance, _targetDistance, t);
            // Yaw is lerped as a plain number with no wrapping, which the reset-north rounding
            // relies on.
            _yaw = Mathf.Lerp(_yaw, _targetYaw, t);

            _lastPointer = pointer;
            Apply();
        }

        /// <summary>Right-drag grabs the ground point it started on and keeps it under
        /// the cursor; below the drag threshold a release is a click, which raises
        /// RightClicked instead.</summary>
        private void HandleRightButton(Vector2 pointer)
        {
            if (_panButton.WasPressedThisFrame())
            {
                _rightDown = true;
                _panning = false;
                _rightDownPos = pointer;
            }

            if (_rightDown && _panButton.IsPressed())
            {
                if (!_panning && (pointer - _rightDownPos).sqrMagnitude
                    > dragThresholdPixels * dragThresholdPixels)
                {
                    _panning = true;
                    // Uses the press position, not the current one, so the drag pans from where it
                    // began.
                    _grabPoint = GroundPoint(_rightDownPos);
                }

                if (_panning)
                {
                    var now = GroundPoint(pointer);
                    // GroundPoint uses the transform from the last Apply, so this offset moves the
                    // focus until the grab point sits under the cursor again.
                    _targetFocus += _grabPoint - now;
                    _targetFocus.y = _focus.y;
                }
            }

            if (_rightDown && _panButton.WasReleasedThisFrame())
            {
                // A release counts as a click only if the threshold was never crossed.
                if (!_panning) RightClicked?.Invoke(pointer);
                _rightDown = false;
                _panning = false;
            }
        }

        private Vector3 GroundPoint(Vector2 screen)
        {
            var ray = _camera.ScreenPointToRay(screen);
            var plane = new Plane(Vector3.up, new Vector3(0f, _focus.y, 0f));
            // Intersects a horizontal plane at focus height; if the ray misses it, the focus
            // itself is returned.
            return plane.Raycast(ray, out var distance) ? ray.GetPoint(distance) : _focus;
        }

        private Vector3 ClampFocus(Vector3 f)
        {
            if (_bounds.width > 0)
            {
                f.x = Mathf.Clamp(f.x, _bounds.xMin, _bounds.xMax);
                f.z = Mathf.Clamp(f.z, _bounds.yMin, _bounds.yMax);
            }
            return f;
        }

        /// <summary>Pitch from 45° at close zoom to 80° at strategic zoom.</summary>
        private float PitchFor(float distance)
        {
            // A log scale makes equal zoom ratios change pitch equally: 45° at minDistance and 60°
            // at strategicStart, and above that InverseLerp stays at 1.
            var zoom = Mathf.InverseLerp(Mathf.Log(minDistance), Mathf.Log(strategicStart), Mathf.Log(distance));
            var eased = Mathf.SmoothStep(0f, 1f, zoom);
            // The strategic blend lifts pitch from 60° toward 80°, reaching 80° at strategicFull.
            return Mathf.Lerp(Mathf.Lerp(45f, 60f, eased), 80f, StrategicFor(distance));
        }

        private float StrategicFor(float distance)
            => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(strategicStart, strategicFull, distance));

        private void Apply()
        {
            if (_groundHeight != null)
            {
                var h = Mathf.Max(_groundHeight(_focus.x, _focus.z), TerrainMeshBuilder.WaterLevel);
                // Eases 15% of the gap per call, so focus height follows the terrain without
                // snapping.
                _focus.y = Mathf.Lerp(_focus.y, h, 0.15f);
            }

            StrategicBlend = StrategicFor(_distance);
            // Only a positive override is used, so the default -1 and 0 both fall back to the zoom
            // curve.
            Pitch = PitchOverride > 0 ? PitchOverride : PitchFor(_distance);
            var rotation = Quaternion.Euler(Pitch, _yaw, 0);
            // Places the camera distance units back along its view direction from the focus.
            var position = _focus - rotation * Vector3.forward * _distance;
            if (_groundHeight != null)
                position.y = Mathf.Max(position.y, _groundHeight(position.x, position.z) + 4f);

            transform.SetPositionAndRotation(position, rotation);
            // Far plane is at least 1000 and grows as 4× distance beyond 250.
            _camera.farClipPlane = Mathf.Max(1000f, _distance * 4f);

            Shader.SetGlobalFloat(StrategicId, StrategicBlend);
        }
    }
}
