// Stand-in for Text Animator by Febucci (not Febucci): events in a text's <?event> tags fire when the text is shown; the player reports each text set shown a frame after it was set, and the current one again when re-enabled.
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

        private string typedText;
        private int typedSets;
        private bool shown;

        private void OnEnable() => shown = false;

        private void Update()
        {
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (!tmp) return;
            if (tmp.text != typedText || tmp.textSets != typedSets) Type(tmp);
            else Showed();
        }

        private void Type(TMP_Text tmp)
        {
            typedText = tmp.text;
            typedSets = tmp.textSets;
            shown = false;
        }

        private void Showed()
        {
            if (string.IsNullOrEmpty(typedText) || shown) return;
            shown = true;
            onTextShowed.Invoke();
        }

        public void SkipTypewriter()
        {
            TextAnimator animator = GetComponent<TextAnimator>();
            if (animator) animator.ShowAllCharacters(true);
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (!tmp) return;
            Type(tmp);
            Showed();
        }
    }
}
