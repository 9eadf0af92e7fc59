/*
 * Polls the Rewired player picked by Globals.rewiredPlayerID once per frame and forwards input to
 * the delegates that are attached. Awake looks up that player and caches the button and axis
 * action names from the Rewired action map. Update walks those cached lists and calls each
 * receiver that is not null. Receivers can be attached or cleared at any time, since they are
 * checked every frame, and a delegate may hold several subscribers.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Rewired;
using UnityEngine;


namespace Dallalor.Player
{
    public class InputHandler : MonoBehaviour
    {
        public delegate void DirectionReceiverDelegate (string axis, float amount);
        public DirectionReceiverDelegate directionReceiver;
        public delegate void ButtonPressReceiverDelegate(string buttonID);
        public ButtonPressReceiverDelegate buttonPressReceiver;
        public delegate void ButtonUpReceiverDelegate(string buttonID);
        public ButtonUpReceiverDelegate buttonUpReceiver;

        public Rewired.Player rewiredPlayer;
         
        /// <summary>
        /// Filled once in Awake, so actions added to the Rewired map afterwards are never polled.
        /// </summary>
        private List<string> buttonActions;
        private List<string> axisActions;

        private void Awake()
        {
            rewiredPlayer = ReInput.players.GetPlayer(Globals.rewiredPlayerID);
            
            buttonActions = ReInput.mapping.Actions.Where(
                a => a.type == InputActionType.Button).Select(
                a => a.name).ToList();
            
            axisActions = ReInput.mapping.Actions.Where(
                a => a.type == InputActionType.Axis).Select(
                a => a.name).ToList();

        }

        private void Update()
        {
            // Every axis action is reported every frame, even at 0, so a receiver sees a released
            // stick as an amount of 0 rather than as silence.
            if (directionReceiver != null) {
                foreach (string axis in axisActions)
                { 
                    directionReceiver(axis, rewiredPlayer.GetAxis(axis));
                }
            }
            
            if (buttonPressReceiver != null) {
                foreach (string button in buttonActions)
                {
                    // GetButtonDown is true only on the frame the press starts, so a held button
                    // reaches buttonPressReceiver once.
                    if (rewiredPlayer.GetButtonDown(button))
                    {
                        buttonPressReceiver(button);
                    }
                }
            }
            
            if (buttonUpReceiver != null) {
                foreach (string button in buttonActions)
                {
                    // Likewise, GetButtonUp is true only on the frame of release.
                    if (rewiredPlayer.GetButtonUp(button))
                    {
                        buttonUpReceiver(button);
                    }
                }
            }
        }
    }
}
