using UnityEngine;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    /// <summary>
    /// Orbit camera with smooth pan and zoom, driven by mouse, keyboard or touch.
    /// </summary>
    public sealed class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// Target, distance, yaw and pitch are goals. The current* values ease toward them each
        /// frame, so setting a goal never jumps the camera.
        /// </summary>
        public Vector3 target = new(32, 4, 3);
        public float distance = 70f;
        public float yaw;
        public float pitch = 10f;
        /// <summary>How fast the current* values ease toward the goals, per second.</summary>
        public float speed = 8f;

        public const float MaxYaw = 30f, HouseYaw = 0f;

        /// <summary>
        /// How much of the image belongs to the world: the rest is the UI's.
        /// </summary>
        public float viewShare = 1f;
        private float currentShare = 1f;

        public Transform follow;
        public bool inputBlocked;
        public bool keysBlocked;
        /// <summary>Scrolling over a window must not zoom the world.</summary>
        public bool scrollTaken;

        private Vector3 currentTarget;
        private float currentDistance;
        private float currentYaw;
        private float currentPitch;
        private Camera cam;

        public Camera Camera => cam;
        public float Distance => currentDistance;
        public Vector3 Position => currentTarget;

        private void Awake()
        {
            // Without a Camera component, cam stays null and the fitting maths falls back to a 40°
            // field of view and a 16:9 aspect.
            cam = GetComponent<Camera>();
            currentTarget = target;
            currentDistance = distance;
            currentYaw = yaw;
            currentPitch = pitch;
        }

        private void LateUpdate()
        {
            var pointer = TouchInput.Present ? TouchInput.Pointer : null;
            var keyboard = Keyboard.current;
            // Unscaled time keeps the camera moving and smoothing even when the time scale is
            // zero.
            var dt = Time.unscaledDeltaTime;

            // ---------------------------------------------------------- touch
            if (!inputBlocked && TouchInput.Active) ApplyTouchGestures();

            // ---------------------------------------------------------- mouse
            else if (!inputBlocked && pointer != null)
            {
                var delta = pointer.Delta;
                if (pointer.RightHeld)
                {
                    yaw = Mathf.Clamp(yaw + delta.x * 0.15f, -MaxYaw, MaxYaw);
                    pitch = Mathf.Clamp(pitch - delta.y * 0.15f, -5f, 45f);
                }
                if (pointer.MiddleHeld)
                {
                    // Dropping follow matters, because otherwise the follow line further down
                    // would overwrite the panned target in the same frame.
                    follow = null;
                    // Pan speed grows with distance, so a drag moves the view by a similar
                    // fraction of the screen: at distance 70 one pixel moves 0.112 units.
                    var speed = distance * 0.0016f;
                    target -= (transform.right * delta.x + transform.up * delta.y) * speed;
                }

                var scroll = pointer.Scroll;
                if (Mathf.Abs(scroll) > 0.01f && !scrollTaken)
                    distance = Mathf.Clamp(distance * (1f - Mathf.Sign(scroll) * 0.12f), 4f, 140f);
            }

            // ------------------------------------------------------ keyboard pan
            if (!inputBlocked && !keysBlocked && keyboard != null)
            {
                var dir = Vector3.zero;
                if (GameSettings.Held(GameAction.PanLeft) || keyboard.leftArrowKey.isPressed) dir.x -= 1;
                if (GameSettings.Held(GameAction.PanRight) || keyboard.rightArrowKey.isPressed) dir.x += 1;
                if (GameSettings.Held(GameAction.PanUp) || keyboard.upArrowKey.isPressed) dir.y += 1;
                if (GameSettings.Held(GameAction.PanDown) || keyboard.downArrowKey.isPressed) dir.y -= 1;
                if (dir != Vector3.zero)
                {
                    follow = null;
                    // Speed is 0.6 × distance per second, so at distance 70 the target pans 42
                    // units a second.
                    target += dir * distance * 0.6f * dt;
                }
            }

            // This runs after every input, so while following, the cat's position decides the
            // target every frame.
            if (follow != null) target = follow.position + Vector3.up * 0.4f;

            // ------------------------------------------------------- smoothing
            var a = 1f - Mathf.Exp(-speed * dt);
            currentTarget = Vector3.Lerp(currentTarget, target, a);
            currentDistance = Mathf.Lerp(currentDistance, distance, a);
            currentYaw = Mathf.Lerp(currentYaw, yaw, a);
            currentPitch = Mathf.Lerp(currentPitch, pitch, a);
            // The 0.3 floor keeps the pull-back in the aim below no more than 3.33 times the
            // distance.
            currentShare = Mathf.Lerp(currentShare, Mathf.Clamp(viewShare, 0.3f, 1f), a);

            var rotation = Quaternion.Euler(currentPitch, currentYaw, 0f);
            // A smaller share of the image pulls the camera back so the same
            // scene still fits the part the UI leaves free.
            var aim = currentDistance / currentShare;

            // Shift the camera along its own up axis instead of re-aiming it,
            // so the target moves within the frame while the angle stays.
            var fov = cam != null ? cam.fieldOfView : 40f;
            var ray = rotation * Vector3.up;
            // Reach is half the view height at the pulled-back distance. With distance 20, share
            // 0.5 and fov 40, aim is 40, reach ≈ 14.6 and the shift is ≈ 7.3; at share 1 there is
            // no shift.
            var reach = (currentDistance / currentShare)
                * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            var aimed = ray * (reach * (1f - currentShare));

            // Backing off along forward and moving down by the shift lifts the target toward the
            // top of the frame, clear of the UI.
            transform.SetPositionAndRotation(
                currentTarget - rotation * Vector3.forward * aim - aimed, rotation);
        }

        /// <summary>Fit the whole house.</summary>
        public void FocusHouse(Bounds bounds)
        {
            follow = null;
            target = bounds.center;
            distance = HouseDistance(bounds);
            yaw = HouseYaw;
            pitch = 8f;
        }

        /// <summary>Pinch zooms, twist turns, and a one- or two-finger drag
        /// pans the world.</summary>
        public void ApplyTouchGestures()
        {
            // Pinch scales distance like scrolling, within the same 4 to 140 range.
            distance = Mathf.Clamp(distance * TouchInput.PinchRatio, 4f, 140f);
            yaw = Mathf.Clamp(yaw + TouchInput.TwistDegrees, -MaxYaw, MaxYaw);
            var pan = TouchInput.TwoFingerPan;
            if (TouchInput.OneFingerPan) pan += TouchInput.Delta;
            // A frame with no drag keeps follow, so pinching or twisting alone never stops
            // following a cat.
            if (pan == Vector2.zero) return;
            follow = null;
            target -= (transform.right * pan.x + transform.up * pan.y)
                * (distance * 0.0016f);
        }

        /// <summary>The distance that fits the whole house.</summary>
        public float HouseDistance(Bounds bounds)
        {
            var fov = cam != null ? cam.fieldOfView : 40f;
            var aspect = cam != null ? cam.aspect : 16f / 9f;
            // Two units of margin around the bounds on each axis.
            var height = bounds.extents.y + 2f;
            var width = bounds.extents.x + 2f;
            var fitHeight = height / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            var fitWidth = width / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect);
            // Whichever axis needs more distance wins. Extents 20×5 at fov 40, 16:9 need 19.2 for
            // height and 34.0 for width, so 34 is used.
            return Mathf.Clamp(Mathf.Max(fitHeight, fitWidth), 10f, 140f);
        }

        public void FocusRoom(Vector3 center, float width)
        {
            follow = null;
            target = center + Vector3.down * 0.6f;
            var aspect = cam != null ? cam.aspect : 16f / 9f;
            var fov = cam != null ? cam.fieldOfView : 40f;
            // fit the room's width with a margin either side
            distance = Mathf.Clamp((width * 0.5f + 1.5f) / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect), 6, 60);
            pitch = 14f;
        }

        /// <summary>
        /// Only the goals change here; LateUpdate moves the target onto the cat, and yaw is kept.
        /// </summary>
        public void FocusCat(Transform cat)
        {
            follow = cat;
            distance = 5f;
            pitch = 16f;
        }

        /// <summary>
        /// Skips the easing, so the next frame shows the goals exactly.
        /// </summary>
        public void SnapNow()
        {
            currentTarget = target;
            currentDistance = distance;
            currentYaw = yaw;
            currentPitch = pitch;
            currentShare = Mathf.Clamp(viewShare, 0.3f, 1f);
        }
    }
}
