// Stand-ins for Unity's UI (UnityEngine.UI), TextMeshPro (TMPro), the Input System
// (UnityEngine.InputSystem) and Unity.Collections' fixed strings: the members the game's scripts
// use, holding their state in memory. The host presses and releases keys through InputAction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class TMP_InputField : MonoBehaviour
    {
        private string value = "";
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public bool isFocused { get; private set; }

        public string text
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Focus changes at once in this stub, whereas TMP's ActivateInputField only marks the
        /// field to be activated on a later update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;

        public class OnChangeEvent : UnityEvent<string> { }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private static readonly List<InputAction> enabled = new List<InputAction>();
        private readonly string key;

        public event Action<CallbackContext> started, canceled;

        /// <summary>
        /// The name is ignored, and a binding keeps only its last path part, which Press and
        /// Release match case-insensitively; Unity resolves bindings against devices.
        /// </summary>
        public InputAction(string name = null, string binding = null)
        {
            key = binding?.Substring(binding.LastIndexOf('/') + 1);
        }

        public void Enable()
        {
            if (!enabled.Contains(this)) enabled.Add(this);
        }

        public void Disable() => enabled.Remove(this);
        public void Dispose() => Disable();

        /// <summary>Host's side: the player presses a key ("v" for "&lt;Keyboard&gt;/v").</summary>
        public static void Press(string key)
        {
            foreach (InputAction a in Bound(key)) a.started?.Invoke(new CallbackContext());
        }

        /// <summary>Host's side: the player releases a key.</summary>
        public static void Release(string key)
        {
            foreach (InputAction a in Bound(key)) a.canceled?.Invoke(new CallbackContext());
        }

        private static List<InputAction> Bound(string key) =>
            enabled.Where(a => string.Equals(a.key, key, StringComparison.OrdinalIgnoreCase)).ToList();

        public struct CallbackContext { }
    }
}

namespace Unity.Collections
{
    public struct FixedString64Bytes
    {
        private string value;
        public FixedString64Bytes(string value) => this.value = value;
        public static implicit operator FixedString64Bytes(string value) => new FixedString64Bytes(value);
        public override string ToString() => value ?? "";

        /// <summary>Keeps the whole characters that fit in its 61 bytes of UTF-8.</summary>
        public void CopyFromTruncated(string source)
        {
            value = "";
            foreach (Rune r in (source ?? "").EnumerateRunes())
            {
                if (Encoding.UTF8.GetByteCount(value) + r.Utf8SequenceLength > 61) return;
                value += r;
            }
        }
    }

    public struct FixedString128Bytes
    {
        private readonly string value;
        /// <summary>
        /// Keeps a string of any length, whereas Unity's holds at most 125 bytes of UTF-8.
        /// </summary>
        public FixedString128Bytes(string value) => this.value = value;
        public static implicit operator FixedString128Bytes(string value) => new FixedString128Bytes(value);
        public override string ToString() => value ?? "";
    }
}
