// Stand-in for UnityEngine.InputSystem.InputAction: keeps its bindings; reads nothing yet (and nothing until enabled).
using System;
using System.Collections.Generic;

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
            // Disabled actions read nothing; no device feeds enabled ones yet.
            return default;
        }

        public bool IsPressed()
        {
            return false;
        }

        public bool WasPressedThisFrame()
        {
            return false;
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
