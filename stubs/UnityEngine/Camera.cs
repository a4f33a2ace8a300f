// A stand-in of the Unity engine for running the game here (not Unity itself): the camera and its
// projection (screen, viewport and world conversions, rays through the screen).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A camera: looks along its transform's forward; screen points have (0,0) at the
    /// bottom left of its pixel rectangle and z the distance along forward.</summary>
    public class Camera : Behaviour
    {
        float? aspectOverride;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);

        static readonly List<Camera> cameras = new List<Camera>();
        internal override void StandInAdded() { cameras.Add(this); }
        internal override void StandInCloned() { cameras.Add(this); }
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => c.destroyed);
                foreach (var cam in cameras)
                    if (cam.enabled && cam.gameObject.inScene && cam.gameObject.tag == "MainCamera" && cam.gameObject.activeInHierarchy) return cam;
                return null;
            }
        }
        public static Camera current { get; internal set; }
        public static Camera[] allCameras { get { cameras.RemoveAll(c => c.destroyed); return cameras.Where(c => c.isActiveAndEnabled && c.gameObject.inScene).ToArray(); } }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public float aspect
        {
            get { var p = pixelRect; return aspectOverride ?? (p.height > 0f ? p.width / p.height : 1f); }
            set { aspectOverride = value; }
        }

        // Camera-local space: x right, y up, z forward.
        Vector3 ToLocal(Vector3 world) { return Quaternion.Inverse(transform.rotation) * (world - transform.position); }
        Vector3 ToWorld(Vector3 local) { return transform.position + transform.rotation * local; }
        float TanHalf => Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = ToLocal(position);
            if (orthographic)
                return new Vector3(l.x / (orthographicSize * aspect) * 0.5f + 0.5f, l.y / orthographicSize * 0.5f + 0.5f, l.z);
            float z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(l.x / (z * TanHalf * aspect) * 0.5f + 0.5f, l.y / (z * TanHalf) * 0.5f + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, z = position.z;
            if (orthographic) return ToWorld(new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, z));
            return ToWorld(new Vector3(nx * TanHalf * aspect * z, ny * TanHalf * z, z));
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }
        public Ray ViewportPointToRay(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, n = nearClipPlane;
            if (orthographic)
                return new Ray(ToWorld(new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, n)), transform.forward);
            var local = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
            return new Ray(ToWorld(local * n), transform.rotation * local);
        }
        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
        public Ray ScreenPointToRay(Vector2 position) { return ScreenPointToRay((Vector3)position); }

        public void Render() { Rendering.RenderPipelineManager.RenderCamera(this); }
    }
}
