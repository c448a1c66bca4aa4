// Stand-in for UnityEngine.InputSystem.InputAction: reads its keyboard and XR controller bindings once enabled; gamepad bindings read nothing.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
    }

    /// <summary>One binding of an action. A composite ("1DAxis") is one binding with isComposite set,
    /// followed by its parts ("Negative", "Positive") with isPartOfComposite set.</summary>
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public class InputAction : IDisposable
    {
        // The bindings in the order added, for whatever resolves them to device controls.
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) bindingList.Add(new InputBinding { path = binding });
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public void Enable()
        {
            enabled = true;
        }

        public void Disable()
        {
            enabled = false;
        }

        public void Dispose()
        {
            enabled = false;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            // Only float actions are read; disabled actions read nothing.
            return enabled && Value(false) is TValue value ? value : default;
        }

        public bool IsPressed()
        {
            return enabled && Mathf.Abs(Value(false)) >= 0.5f;
        }

        public bool WasPressedThisFrame()
        {
            return IsPressed() && Mathf.Abs(Value(true)) < 0.5f;
        }

        /// <summary>
        /// The action's value this frame (or the last): of its bindings, the one actuated most,
        /// the first on a tie. A 1DAxis composite reads Positive minus Negative, so both held give 0.
        /// </summary>
        private float Value(bool lastFrame)
        {
            float best = 0f;
            for (int i = 0; i < bindingList.Count; i++)
            {
                InputBinding binding = bindingList[i];
                if (binding.isPartOfComposite) continue;
                float value = 0f;
                if (!binding.isComposite) value = Read(binding.path, lastFrame);
                else
                {
                    for (int part = i + 1; part < bindingList.Count && bindingList[part].isPartOfComposite; part++)
                    {
                        float read = Read(bindingList[part].path, lastFrame);
                        value += bindingList[part].name == "Negative" ? -read : read;
                    }
                }
                if (Mathf.Abs(value) > Mathf.Abs(best)) best = value;
            }
            return best;
        }

        /// <summary>A "&lt;Keyboard&gt;/w" or XR controller path's value; 0 for the absent devices (gamepad).</summary>
        private static float Read(string path, bool lastFrame)
        {
            if (path.StartsWith("<XRController>")) return XR.XRController.Read(path, lastFrame);
            const string keyboard = "<Keyboard>/";
            if (!path.StartsWith(keyboard) || Keyboard.current?.Find(path.Substring(keyboard.Length)) is not KeyControl key)
            {
                return 0f;
            }
            return lastFrame ? key.previous : key.value;
        }
    }

    public static class InputActionSetupExtensions
    {
        public static void AddBinding(this InputAction action, string path)
        {
            action.bindingList.Add(new InputBinding { path = path });
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.bindingList.Add(new InputBinding { path = composite, isComposite = true });
            return new CompositeSyntax(action);
        }

        public struct CompositeSyntax
        {
            private readonly InputAction action;

            internal CompositeSyntax(InputAction action)
            {
                this.action = action;
            }

            public CompositeSyntax With(string name, string binding)
            {
                action.bindingList.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }
    }
}
