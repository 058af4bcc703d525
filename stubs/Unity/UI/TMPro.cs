/*
 * Stand-in for TextMesh Pro: text graphics that keep their text and formatting, font assets, and
 * TMP_InputField, whose text honours the character limit and mirrors into its text component, and
 * which tracks focus and raises its change, submit and end-edit events.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center = 514,
        MidlineLeft = 4097
    }

    public enum FontStyles
    {
        Normal = 0,
        Underline = 4
    }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : Graphic
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }

        public TMP_Text textComponent;
        public int characterLimit;
        public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public bool isFocused { get; private set; }
        private string current = string.Empty;

        internal override void CloneState(Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            onSubmit = (SubmitEvent)onSubmit.CopyPersistent(map);
            onEndEdit = (SubmitEvent)onEndEdit.CopyPersistent(map);
            onValueChanged = (OnChangeEvent)onValueChanged.CopyPersistent(map);
        }

        public string text
        {
            get => current;
            set
            {
                var clipped = value ?? string.Empty;
                if (characterLimit > 0 && clipped.Length > characterLimit) clipped = clipped.Substring(0, characterLimit);
                if (clipped == current) return;
                current = clipped;
                if (textComponent != null) textComponent.text = clipped;
                onValueChanged.Invoke(clipped);
            }
        }

        /// <summary>
        /// Focus is set at once here, whereas TMP only flags the field and activates it on its next
        /// update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;

        /// <summary>
        /// Any button focuses the field here, whereas TMP's ignores all but the left.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => ActivateInputField();

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(current);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onSubmit.Invoke(current);
            DeactivateInputField();
        }
    }
}
