// Stand-in for Text Animator by Febucci (not Febucci): events in a text's <?event> tags fire when the text is shown; the player reports a new text shown a frame after it was set.
using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI
{
    public class TextAnimator : MonoBehaviour
    {
        private static readonly Regex eventTag = new Regex(@"<\?([^>]*)>");

        public event Action<string> onEvent;

        private string shownText;

        private void LateUpdate() => ShowAllCharacters(true);

        public void ShowAllCharacters(bool skipAppearanceEffects)
        {
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (!tmp || tmp.text == shownText) return;
            MatchCollection events = eventTag.Matches(tmp.text);
            tmp.text = shownText = eventTag.Replace(tmp.text, "");
            foreach (Match e in events) onEvent?.Invoke(e.Groups[1].Value);
        }
    }

    public class TextAnimatorPlayer : MonoBehaviour
    {
        public UnityEvent onTextShowed = new UnityEvent();

        private string typedText, shownText;

        private void Update()
        {
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (!tmp) return;
            if (tmp.text != typedText) typedText = tmp.text;
            else Showed();
        }

        private void Showed()
        {
            if (string.IsNullOrEmpty(typedText) || typedText == shownText) return;
            shownText = typedText;
            onTextShowed.Invoke();
        }

        public void SkipTypewriter()
        {
            TextAnimator animator = GetComponent<TextAnimator>();
            if (animator) animator.ShowAllCharacters(true);
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (!tmp) return;
            typedText = tmp.text;
            shownText = null;
            Showed();
        }
    }
}
