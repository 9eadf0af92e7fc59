/*
 * Shows dialogue-style lines one at a time in a TextMeshPro field, putting Globals.username in
 * place of "<username>" and firing preFillEvents each time a line is displayed. ShowText(list)
 * must run first and needs at least one line. NextLine then advances and fires newLineEvents after
 * the line is shown, and Skip finishes the typewriter effect.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using Febucci.UI;
using System.Collections.Generic;
using Dallalor.Core;

namespace Dallalor.UICore
{ 
    public class TextFiller : MonoBehaviour
    {
        Coroutine fillingRoutine;

        [SerializeField] private UnityEvent preFillEvents;
        [SerializeField] private UnityEvent newLineEvents;

        [SerializeField] private TextAnimatorPlayer _textAnimatorPlayer;
        [SerializeField] private TextMeshProUGUI _text;

        private string textToPrint;
        private List<string> linesToPrint;
        private int lineIndex;

        [HideInInspector] public bool lastLine {
            get {
                return lineIndex == linesToPrint.Count - 1;
            }
        }
        
        private void ShowText(string text)
        {
            textToPrint = ProcessLine(text);
            _text.text = textToPrint;
            preFillEvents.Invoke();
        }

        public void ShowText(List<string> lines)
        {
            linesToPrint = new List<string>(lines);
            lineIndex = 0;

            textToPrint = ProcessLine(lines[0]);
            _text.text = textToPrint;
            preFillEvents.Invoke();
        }

        string ProcessLine(string line)
        {
            return line.Replace("<username>", Globals.username);
        }

        public void NextLine()
        {
            lineIndex++;
            // Clamping keeps the index on the last line, so calling this past the end shows that
            // line again and still fires both events; lastLine stays true there.
            lineIndex = Mathf.Clamp(lineIndex, 0, linesToPrint.Count - 1);
            ShowText(linesToPrint[lineIndex]);
            newLineEvents.Invoke();
        }

        public void Skip()
        {
            _textAnimatorPlayer.SkipTypewriter();
        }
    }
}
