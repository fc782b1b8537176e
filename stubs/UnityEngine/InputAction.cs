// Stand-in for Unity's Input System actions: bound to keyboard keys and mouse buttons by path.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value }

    public class InputAction
    {
        private readonly List<ButtonControl> _controls = new List<ButtonControl>();

        public bool enabled { get; private set; }

        /// <summary>
        /// Only the binding is used; interactions and processors are ignored here, while Unity
        /// applies them.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            if (!string.IsNullOrEmpty(binding)) _controls.Add(Resolve(binding));
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public void AddBinding(string path)
        {
            if (enabled) throw new InvalidOperationException("Cannot add a binding to an enabled action");
            _controls.Add(Resolve(path));
        }

        public bool WasPressedThisFrame() => enabled && _controls.Any(c => c.wasPressedThisFrame);

        public string GetBindingDisplayString() => string.Join(" | ", _controls.Select(c => c.DisplayName).ToArray());

        // "<Keyboard>/leftShift", "<Keyboard>/1" or "<Mouse>/rightButton" to its control; names ignore case.
        private static ButtonControl Resolve(string path)
        {
            int slash = path.IndexOf('/');
            string device = slash < 0 ? "" : path.Substring(0, slash).Trim().TrimStart('<').TrimEnd('>');
            string control = slash < 0 ? "" : path.Substring(slash + 1).Trim();
            var ic = StringComparison.OrdinalIgnoreCase;
            if (device.Equals("Keyboard", ic))
            {
                foreach (Key k in Enum.GetValues(typeof(Key)))
                {
                    string n = k.ToString();
                    if (n.Equals(control, ic) || (n.StartsWith("Digit") && n.Substring(5) == control))
                        return Keyboard.current[k];
                }
            }
            else if (device.Equals("Mouse", ic))
            {
                var m = Mouse.current;
                if (control.Equals("leftButton", ic)) return m.leftButton;
                if (control.Equals("rightButton", ic)) return m.rightButton;
                if (control.Equals("middleButton", ic)) return m.middleButton;
            }
            // An unknown path throws here, whereas Unity resolves it to no controls.
            throw new ArgumentException("Unknown binding path '" + path + "'", nameof(path));
        }
    }
}
