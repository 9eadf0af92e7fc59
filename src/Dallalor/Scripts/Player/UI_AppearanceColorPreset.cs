/*
 * A preset colour swatch button. Each ClickedAs method passes the swatch image's colour to the
 * matching UI_Appearance setter and then calls ButtonDown(false). Its section field is what
 * UI_Appearance.SwitchColorSection reads to choose which sliders to focus.
 */
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.Player
{
    public class UI_AppearanceColorPreset : UI_Button
    {
        /// <summary>
        /// Shared by presets and sliders to name a colour section.
        /// </summary>
        public enum Section
        {
            Skin,
            Eyes,
            Hair,
            HairRoots
        }

        [SerializeField] private UI_Appearance appearanceScript;
        [SerializeField] private Image colorBlob;

        public Section section;

        public void ClickedAsEye()
        {
            appearanceScript.SetEyeColor(colorBlob.color);

            ButtonDown(false);
        }

        public void ClickedAsSkin()
        {
            appearanceScript.SetSkinColor(colorBlob.color);

            ButtonDown(false);
        }

        public void ClickedAsHair()
        {
            appearanceScript.SetHairColor(colorBlob.color);

            ButtonDown(false);
        }

        public void ClickedAsHairRoots()
        {
            appearanceScript.SetHairRootsColor(colorBlob.color);

            ButtonDown(false);
        }
    }
}
