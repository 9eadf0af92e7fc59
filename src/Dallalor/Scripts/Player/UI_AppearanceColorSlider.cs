/*
 * Keeps a colour slider out of gamepad navigation until its section is focused. Start sets
 * navigation to None. SetFocus(true) selects this slider and gives it and its neighbour sliders
 * horizontal navigation. SetFocus(false) removes navigation from all of them and selects
 * selectOnUnFocus.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static UnityEngine.UI.Navigation;

namespace Dallalor.Player
{
    public class UI_AppearanceColorSlider : MonoBehaviour
    {
        public UI_AppearanceColorPreset.Section section;
        /// <summary>
        /// Object given selection when focus leaves the sliders, normally the section's preset
        /// button.
        /// </summary>
        [SerializeField] private GameObject selectOnUnFocus;
        /// <summary>
        /// Sliders in the same section that share this slider's navigation state.
        /// </summary>
        [SerializeField] private List<UI_AppearanceColorSlider> neighbourSliders;
        Navigation uiNavigation;
        Navigation noNav;
        /// <summary>
        /// Both navigation values are built here, so SetNav relies on Start having run.
        /// </summary>
        void Start()
        {
            uiNavigation = new Navigation { mode = Mode.Horizontal };
            noNav = new Navigation { mode = Mode.None };
            GetComponent<Slider>().navigation = noNav;
        }

        public void SetFocus(bool isEnabled)
        {
            var slider = GetComponent<Slider>();
            if (isEnabled)
            {
                FindObjectOfType<EventSystem>().SetSelectedGameObject(gameObject);
                SetNav(isEnabled);

                foreach (var neighbour in neighbourSliders)
                {
                    neighbour.SetNav(isEnabled);
                }
            }
            else
            {
                // Navigation is turned off before selection moves away, so the slider cannot be
                // navigated back into.
                SetNav(isEnabled);
                FindObjectOfType<EventSystem>().SetSelectedGameObject(selectOnUnFocus);
                foreach (var neighbour in neighbourSliders)
                {
                    neighbour.SetNav(isEnabled);
                }
            }
        }

        public void SetNav(bool isEnabled)
        {
            Slider slider = GetComponent<Slider>();

            if (isEnabled)
            {
                {
                    slider.navigation = uiNavigation;
                }
            }
            else
            {
                {
                    slider.navigation = noNav;
                }
            }
        }
    }
}
