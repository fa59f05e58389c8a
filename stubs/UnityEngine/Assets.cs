// Stands in for the Unity engine: assets (fonts, sprites, textures), resources and cameras.
namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity assets and cameras; main returns the first attached active camera tagged
    /// MainCamera.
    /// </summary>
    public class Font : Object { }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
    }

    /// <summary>
    /// Load ignores its path and always gives null here, unlike Unity, which returns assets kept
    /// under Resources folders.
    /// </summary>
    public static class Resources
    {
        /// <summary>The stand-in ships no assets, so nothing is ever found.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>A perspective camera looking along its transform's forward axis; Screen gives the pixel size.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;

        public static Camera main
        {
            get
            {
                foreach (var c in Collected) if (c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        static readonly System.Collections.Generic.List<Camera> Collected = new System.Collections.Generic.List<Camera>();
        internal override void OnAttached() => Collected.Add(this);
        internal override void OnRemoved() => Collected.Remove(this);

        float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = (2f * pos.x / Screen.width - 1f) * TanHalf * Aspect, y = (2f * pos.y / Screen.height - 1f) * TanHalf;
            var t = transform;
            var dir = (t.forward + t.right * x + t.up * y).normalized;
            return new Ray(t.position + dir * nearClipPlane, dir);
        }
    }
}
