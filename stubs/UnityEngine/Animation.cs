// Stand-in for Unity's Animator: a controller's parameters whose values are set and read back (nothing animates).
using System;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the parameters the controller declares, set by whoever builds it.
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        private RuntimeAnimatorController _controller;
        // One value per controller parameter (bools and triggers as 0/1).
        private float[] _values = new float[0];

        public RuntimeAnimatorController runtimeAnimatorController { get => _controller; set { _controller = value; Rebind(); } }
        public AnimatorControllerParameter[] parameters => _controller != null ? _controller.parameters : new AnimatorControllerParameter[0];

        // FNV-1a of the name: stable, the same for the same name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }

        // Puts every parameter back to its default value.
        public void Rebind()
        {
            var ps = parameters;
            _values = new float[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                _values[i] = ps[i].type == AnimatorControllerParameterType.Float ? ps[i].defaultFloat
                    : ps[i].type == AnimatorControllerParameterType.Int ? ps[i].defaultInt : ps[i].defaultBool ? 1f : 0f;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it advances the animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }

        private int Index(int hash, AnimatorControllerParameterType type)
        {
            var ps = parameters;
            if (_values.Length != ps.Length) Rebind();
            int i = Array.FindIndex(ps, p => p.nameHash == hash && p.type == type);
            if (i < 0) Debug.LogWarning("Animator " + name + ": no " + type + " parameter with hash " + hash + ".");
            return i;
        }

        private void Set(int hash, AnimatorControllerParameterType type, float v) { int i = Index(hash, type); if (i >= 0) _values[i] = v; }
        private float Get(int hash, AnimatorControllerParameterType type) { int i = Index(hash, type); return i >= 0 ? _values[i] : 0f; }

        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        /// <summary>
        /// A trigger stays at 1 here until Rebind, because no transition ever consumes it, whereas
        /// Unity resets a trigger when a transition uses it.
        /// </summary>
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 1f);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get(id, AnimatorControllerParameterType.Bool) != 0f;

        // Stand-in only: whether a trigger is set (and not reset).
        public bool IsTriggerSet(string name) => Get(StringToHash(name), AnimatorControllerParameterType.Trigger) != 0f;
    }
}
