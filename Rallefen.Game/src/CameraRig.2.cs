/*
 * Moves a camera that eases toward goal values every frame. Input in LateUpdate and the Focus
 * methods only set target, distance, yaw and pitch. The current copies chase those goals and place
 * the transform behind the target, along the rotated forward axis. Setting follow makes LateUpdate
 * take target from that transform each frame until a pan clears it. SnapNow skips the easing.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    /// <summary>
    /// Perspective camera with angles clamped to a limited range. Right-drag
    /// orbits, wheel zooms, middle-drag pans, arrow keys pan too.
    /// </summary>
    public sealed class CameraRig : MonoBehaviour
    {
        public Vector3 target = new Vector3(32, 4, 3);
        public float distance = 70f;
        public float yaw;
        public float pitch = 10f;
        public Transform follow;
        public bool inputBlocked; // menu open etc
        public bool keysBlocked;
        public bool scrollTaken;
        public const float MaxYaw = 30f;

        /// <summary>
        /// Eased copies of the public goals. Only these place the camera, so changing a goal moves
        /// the view gradually.
        /// </summary>
        Vector3 currentTarget;
        float currentDistance, currentYaw, currentPitch;
        Camera cam;
        public Camera Camera => cam;
        public float Distance => currentDistance;

        void Awake()
        {
            cam = GetComponent<Camera>();
            currentTarget = target;
            currentDistance = distance;
            currentYaw = yaw;
            currentPitch = pitch;
        }

        void LateUpdate()
        {
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            // Unscaled time keeps orbit, pan and easing working even when Time.timeScale is zero.
            float dt = Time.unscaledDeltaTime;

            if (!inputBlocked && mouse != null)
            {
                Vector2 delta = mouse.delta.ReadValue();
                if (mouse.rightButton.isPressed)
                {
                    // The mouse turns the view by 0.15 degrees per pixel. Yaw stays within ±30 and
                    // pitch within -5 to 45.
                    yaw = Mathf.Clamp(yaw + delta.x * 0.15f, -30f, MaxYaw);
                    pitch = Mathf.Clamp(pitch - delta.y * 0.15f, -5f, 45f);
                }
                if (mouse.middleButton.isPressed)
                {
                    follow = null;
                    // The pan step scales with zoom: at distance 70, a 100-pixel drag moves the
                    // target 11.2 units.
                    float k = distance * 0.0016f;
                    target -= (transform.right * delta.x + transform.up * delta.y) * k;
                }
                float scroll = mouse.scroll.ReadValue().y;
                // Each wheel event scales distance by 12%, whatever its size. From 70, scrolling
                // up gives 61.6 and scrolling down gives 78.4, always held within 4 to 140.
                if (Mathf.Abs(scroll) > 0.01f && !scrollTaken)
                    distance = Mathf.Clamp(distance * (1f - Mathf.Sign(scroll) * 0.12f), 4f, 140f);
            }

            if (!inputBlocked && !keysBlocked && keyboard != null)
            {
                Vector3 pan = Vector3.zero;
                if (GameSettings.Held(GameAction.PanLeft) || keyboard.leftArrowKey.isPressed) pan.x -= 1;
                if (GameSettings.Held(GameAction.PanRight) || keyboard.rightArrowKey.isPressed) pan.x += 1;
                if (GameSettings.Held(GameAction.PanUp) || keyboard.upArrowKey.isPressed) pan.y += 1;
                if (GameSettings.Held(GameAction.PanDown) || keyboard.downArrowKey.isPressed) pan.y -= 1;
                if (pan != Vector3.zero)
                {
                    follow = null;
                    // Speed is 0.6 distances per second, which is 42 units/s at distance 70.
                    target += pan * distance * 0.6f * dt;
                }
            }

            // Any pan above cleared follow, so this only runs while nothing moved the view by
            // hand.
            if (follow != null) target = follow.position + Vector3.up * 0.4f;

            // Smoothing that doesn't depend on frame rate: at 60 fps s is about 0.125, so each gap
            // closes by about 12.5% per frame.
            float s = 1f - Mathf.Exp(-8f * dt);
            currentTarget = Vector3.Lerp(currentTarget, target, s);
            currentDistance = Mathf.Lerp(currentDistance, distance, s);
            currentYaw = Mathf.Lerp(currentYaw, yaw, s);
            currentPitch = Mathf.Lerp(currentPitch, pitch, s);

            Quaternion rot = Quaternion.Euler(currentPitch, currentYaw, 0f);
            transform.SetPositionAndRotation(currentTarget - rot * Vector3.forward * currentDistance, rot);
        }

        public void FocusHouse(Bounds bounds)
        {
            follow = null;
            target = bounds.center;
            float fov = cam != null ? cam.fieldOfView : 40f;
            float aspect = cam != null ? cam.aspect : 16f / 9f;
            float height = bounds.extents.y + 2f;
            float width = bounds.extents.x + 2f;
            // The distance at which the padded half-height fits the vertical half-angle. With fov
            // 40 and extents.y 8, it is 10/tan 20°, about 27.5.
            float distV = height / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            // Horizontal fit includes aspect. With extents.x 20 at 16:9 it is 22/(0.364·1.778),
            // about 34, so here the width decides.
            float distH = width / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect);
            distance = Mathf.Clamp(Mathf.Max(distV, distH), 10f, 140f);
            yaw = 0f;
            pitch = 8f;
        }

        public void FocusRoom(Vector3 center, float width)
        {
            follow = null;
            target = center + Vector3.down * 0.6f;
            float aspect = cam != null ? cam.aspect : 16f / 9f;
            float fov = cam != null ? cam.fieldOfView : 40f;
            // Fits half the room width plus 1.5 horizontally only; yaw is left unchanged.
            distance = Mathf.Clamp((width * 0.5f + 1.5f) / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect), 6f, 60f);
            pitch = 14f;
        }

        public void FocusCat(Transform cat)
        {
            // target is not set here; the next LateUpdate takes it from the cat.
            follow = cat;
            distance = 5f;
            pitch = 16f;
        }

        /// <summary>Teleport instead of easing — used at scene switches so the outgoing scene doesn't slide off screen.</summary>
        public void SnapNow()
        {
            // Call after setting the goals; LateUpdate's lerps then have no gap left to close.
            currentTarget = target;
            currentDistance = distance;
            currentYaw = yaw;
            currentPitch = pitch;
        }
    }
}
