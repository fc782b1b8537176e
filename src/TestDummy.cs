using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>Training dummy that stands in for a hider in test mode.</summary>
    internal class TestDummy : MonoBehaviour
    {
        public string DummyName { get; private set; } = "";
        public bool Dead { get; private set; }

        public static TestDummy Spawn(Vector3 pos, int number)
        {
            var go = new GameObject("HNS_Dummy_" + number);
            go.transform.position = pos;
            var dummy = go.AddComponent<TestDummy>();
            dummy.DummyName = "Dummy " + number;
            Part(go.transform, PrimitiveType.Capsule, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 0.9f, 0.6f), new Color(0.85f, 0.7f, 0.45f));
            Part(go.transform, PrimitiveType.Sphere, new Vector3(0f, 1.95f, 0f), Vector3.one * 0.4f, new Color(0.9f, 0.8f, 0.6f));
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 1.2f, 0.28f), new Vector3(0.3f, 0.3f, 0.05f), new Color(0.9f, 0.15f, 0.1f));
            return dummy;
        }

        private static void Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Color color)
        {
            var go = GameObject.CreatePrimitive(type);
            // Like Projectile's sphere, the parts lose their colliders, so shots and beams are
            // not stopped short of the dummy.
            var c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            if (r != null) r.material.color = color;
        }

        /// <summary>Marks the dummy dead, topples it away from the attacker and removes it after 4 s.</summary>
        public void Kill(Vector3 from)
        {
            if (Dead) return;
            Dead = true;
            var away = transform.position - from;
            away.y = 0f;
            if (away.sqrMagnitude < 0.001f) away = transform.forward;
            transform.rotation = Quaternion.AngleAxis(80f, Vector3.Cross(Vector3.up, away.normalized)) * transform.rotation;
            Destroy(gameObject, 4f);
        }
    }
}
