/*
 * Creates short-lived visuals in the world. Projectile is a glowing sphere that its owner moves
 * each frame with Step and removes with Destroy. Effects spawns tracer lines and growing spheres,
 * and the private Fader component fades each one over its life and then destroys it. Colliders are
 * stripped from the created primitives, so none of these visuals take part in physics. Materials
 * made per object are destroyed explicitly when the object goes, and the shader lookup is cached
 * in a static field.
 */
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>Lightweight projectile used by thrown monsters.</summary>
    internal class Projectile
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Age;
        public bool Dead;
        public Color Color;
        private readonly GameObject _visual;

        public Projectile(Vector3 pos, Vector3 vel, Color color)
        {
            Position = pos;
            Velocity = vel;
            Color = color;
            _visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var c = _visual.GetComponent<Collider>();
            // Object.Destroy takes effect at the end of the frame, so the collider still exists
            // for the rest of this frame.
            if (c != null) Object.Destroy(c);
            _visual.transform.localScale = Vector3.one * 0.45f;
            _visual.transform.position = pos;
            var r = _visual.GetComponent<Renderer>();
            if (r != null) { r.material.color = color; }
            var l = _visual.AddComponent<Light>();
            l.color = color; l.range = 3f; l.intensity = 2f;
        }

        /// <summary>
        /// Velocity is updated before position, so the position step already uses the new velocity.
        /// With dt 0.1 and gravity of -9.81 on y, a vertical speed of 0 becomes -0.981, and the
        /// position drops 0.0981 in that step.
        /// </summary>
        public void Step(float dt)
        {
            Age += dt;
            Velocity += Physics.gravity * dt;
            Position += Velocity * dt;
            if (_visual != null)
            {
                _visual.transform.position = Position;
                // The spin is visual only, at 400 and 300 degrees per second around x and y.
                _visual.transform.Rotate(400f * dt, 300f * dt, 0f);
            }
        }

        public void Destroy()
        {
            // The sphere's material is its own copy (made when the constructor set its colour),
            // which destroying the object leaves behind.
            var r = _visual != null ? _visual.GetComponent<Renderer>() : null;
            if (r != null) Object.Destroy(r.sharedMaterial);
            if (_visual != null) Object.Destroy(_visual);
        }
    }

    /// <summary>Fade-out world-space effects (laser beams, shockwaves).</summary>
    internal static class Effects
    {
        /// <summary>
        /// Lives on the effect's own GameObject and ends that object once its life is up.
        /// </summary>
        private class Fader : MonoBehaviour
        {
            private float _life, _t, _maxSize;
            private LineRenderer _lr;
            private Renderer _r;
            private Color _c0, _c1;

            public void Init(float life, LineRenderer lr, Renderer r, float maxSize = 0f)
            {
                _life = life; _lr = lr; _r = r; _maxSize = maxSize;
                // Each shown caller passes only one of lr and r. If both were given, the renderer
                // colour would replace the line's start colour.
                if (_lr != null) { _c0 = _lr.startColor; _c1 = _lr.endColor; }
                if (_r != null) { _c0 = _r.material.color; }
            }

            private void Update()
            {
                _t += Time.deltaTime;
                // a is the fraction of life elapsed, clamped to 0..1. With life 0.6 and _t 0.3, a
                // is 0.5 and the alpha is halved.
                float a = Mathf.Clamp01(_t / _life);
                if (_lr != null)
                {
                    // Line alpha goes from 1 to 0 whatever the starting alphas were.
                    _lr.startColor = new Color(_c0.r, _c0.g, _c0.b, 1f - a);
                    _lr.endColor = new Color(_c1.r, _c1.g, _c1.b, 1f - a);
                }
                if (_r != null)
                {
                    if (_maxSize > 0f)
                    {
                        // The square root makes the growth fast at first. With maxSize 8 and a at
                        // 0.25, the scale is 0.5 + 7.5 × 0.5 = 4.25.
                        transform.localScale = Vector3.one * Mathf.Lerp(0.5f, _maxSize, Mathf.Sqrt(a));
                    }
                    // Alpha scales the starting alpha, so a shockwave fades from 0.45 down to 0.
                    _r.material.color = new Color(_c0.r, _c0.g, _c0.b, _c0.a * (1f - a));
                }
                if (_t >= _life) Object.Destroy(gameObject);
            }

            // The effect's own materials are not destroyed with the object, so they go here.
            private void OnDestroy()
            {
                if (_lr != null && _lr.sharedMaterial != null) Object.Destroy(_lr.sharedMaterial);
                if (_r != null) Object.Destroy(_r.sharedMaterial);
            }
        }

        private static Shader _shader;
        /// <summary>
        /// Sprites/Default is preferred, with Unlit/Color as the fallback. If neither is found, the
        /// getter stays null and effects keep their default materials.
        /// </summary>
        private static Shader Shader =>
            _shader != null ? _shader : (_shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));

        public static void Tracer(Vector3 a, Vector3 b, Color color, float width, float life)
        {
            var go = new GameObject("HNS_Tracer");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startWidth = width;
            // The line tapers to 60% of its width; width 0.1 ends at 0.06.
            lr.endWidth = width * 0.6f;
            // This material is created for each tracer and destroyed in Fader.OnDestroy.
            if (Shader != null) lr.material = new Material(Shader);
            lr.startColor = Color.white;
            lr.endColor = color;
            var f = go.AddComponent<Fader>();
            f.Init(life, lr, null);
        }

        public static void Shockwave(Vector3 center, float maxSize, Color color, float life = 0.6f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var c = go.GetComponent<Collider>();
            if (c != null) Object.Destroy(c);
            go.transform.position = center;
            go.transform.localScale = Vector3.one * 0.5f;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                if (Shader != null) r.material = new Material(Shader);
                // The sphere starts at alpha 0.45, and Fader uses that as its starting alpha.
                r.material.color = new Color(color.r, color.g, color.b, 0.45f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var f = go.AddComponent<Fader>();
            f.Init(life, null, r, maxSize);
        }
    }
}
