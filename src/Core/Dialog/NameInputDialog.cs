/*
 * Collects a player name through a text field whose canvas starts hidden. Show reveals the canvas,
 * shows the game cursor and puts player0 into an interaction with this object. SetName ignores
 * empty input. Otherwise it saves the name to the settings list and Globals, flags completion,
 * ends that interaction, deactivates this object and hides the cursor again.
 */
using UnityEngine;
using Dallalor.Core.DataObjects;
using TMPro;

namespace Dallalor.Dialog
{
    public class NameInputDialog : MonoBehaviour
    {
        [SerializeField]
        TMP_InputField nameInput;
        [SerializeField]
        SettingsList gameSettings;
        [SerializeField]
        GameObject canvas;
        [HideInInspector]
        public bool complete = false;
        // Start is called before the first frame update
        void Start()
        {
            canvas.SetActive(false);
        }

        public void SetName()
        {
            // Empty input returns early, so the dialog stays open and complete stays false until a
            // non-empty name is submitted.
            if(nameInput.text == "")
            {
                return;
            }
            gameSettings.Set("username", nameInput.text);
            Core.Globals.username = nameInput.text;
            complete = true;
            // The interaction is stopped while this object is still active, before it deactivates
            // itself.
            Player.Avatar.player0.StopInteraction(gameObject, true);
            gameObject.SetActive(false);
            Core.Globals.gameCursor.visible = false;
        }

        public void Show()
        {
            canvas.SetActive(true);
            Core.Globals.gameCursor.visible = true;
            Player.Avatar p = Player.Avatar.player0;
            p.SetInteractObject(gameObject);
            p.StartInteraction();
        }
    }
}
