// Stand-in for Text Animator by Febucci (not Febucci): events in a text's <?event> tags fire when the text is shown; no typewriter delay.
using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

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
        public void SkipTypewriter()
        {
            TextAnimator animator = GetComponent<TextAnimator>();
            if (animator) animator.ShowAllCharacters(true);
        }
    }
}
