/*
 * Validates text typed into a prompt. Each ValidateInput call checks the length limit and the
 * allowed characters, then shows the OK button or hides it and shows a translated reason. Only
 * valid input updates the stored text. Focus changes can switch off an InputReceiver's function
 * calls while the player types.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using Dallalor.Core;

namespace Dallalor.UI
{
    public class UI_TextInputPrompt : MonoBehaviour
    {
        [HideInInspector] public bool validated;

        [SerializeField] private GameObject okButton;
        [SerializeField] private TextMeshProUGUI reasonText;
        [SerializeField] private TMP_InputField inputField;
        [Tooltip("If provided, when the text input gains and loses focus, will disable function calls from Input")]
        [SerializeField] private InputReceiver _inputReceiver;

        private string _text;
        /// <summary>
        /// The setter writes both the stored text and the input field; the getter returns only the
        /// last value set or validated.
        /// </summary>
        public string Text
        {
            set
            {
                _text = value;
                inputField.text = value;
            }
            get
            {
                return _text;
            }
        }

        public void ValidateInput(string text)
        {
            // Cleared first, so any failed check leaves it false.
            validated = false;
            if(text.Length > Globals.onlineStringLength)
            {
                Invalid("string_too_long");
                return;
            }
            // Allows any Unicode letter or digit, space and hyphen. "Blue-fox 2" passes; "a_b"
            // fails. An empty string passes both checks.
            if (!text.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-'))
            {
                Invalid("disallowed_characters");
                return;
            }

            // _text changes only on success, so Text keeps the last valid input.
            _text = text;
            reasonText.text = "";
            okButton.SetActive(true);
            validated = true;
        }

        public void OnInputFocusChange(bool focus)
        {
            if (!_inputReceiver)
            {
                return;
            }
            // Disabling lasts while the field is focused and is restored on blur.
            _inputReceiver.disableFunctionCalls = focus;
        }

        private void Invalid(string reasonID)
        {
            okButton.SetActive(false);
            reasonText.text = Loc.Translate(reasonID);
        }
    }
}
