// Stand-in for the Unity engine: UnityEvent, the UI components (Text, Image, Button) and TextMesh Pro texts.
// They hold state only; EngineHost.Screen() prints them and EngineHost.ClickButton() presses a button.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public abstract class UnityEventBase {
        // A copy for Instantiate: a listener whose target is in the copied hierarchy is bound to its copy.
        internal abstract UnityEventBase CopyRebound(Func<object, object> remap);
    }

    public class UnityEvent : UnityEventBase {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }

        internal override UnityEventBase CopyRebound(Func<object, object> remap) {
            var copy = (UnityEvent)Activator.CreateInstance(GetType(), true);
            foreach (var call in calls) {
                var target = call.Target == null ? null : remap(call.Target);
                copy.calls.Add(target == null || ReferenceEquals(target, call.Target) ? call
                    : (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), target, call.Method));
            }
            return copy;
        }
    }
}

namespace UnityEngine.UI {
    public abstract class Graphic : MonoBehaviour {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
    }

    public class Text : Graphic {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class Image : Graphic {
        [SerializeField] Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public class Selectable : MonoBehaviour {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    }

    public class Button : Selectable {
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}

namespace TMPro {
    public abstract class TMP_Text : UnityEngine.UI.Graphic {
        [UnityEngine.SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    // World-space text, shown with the objects a camera sees.
    public class TextMeshPro : TMP_Text { }

    // Canvas text, shown with the UI.
    public class TextMeshProUGUI : TMP_Text { }
}
