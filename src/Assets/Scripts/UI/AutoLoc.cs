/*
 * Replaces text tagged with a "loc:" marker by its translation across a hierarchy: legacy UI Text,
 * TextMeshProUGUI, 3D TextMeshPro and TMP dropdown options. Start creates the lookup and
 * translates once. Translate records each tagged text's untranslated string per GameObject before
 * overwriting it, and Refresh writes those originals back and translates again. With deleteAfter
 * set, the component removes itself after the first hierarchy pass, so later Refresh calls need it
 * cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dallalor.Core;

namespace Dallalor.UICore
{
    public class AutoLoc : MonoBehaviour
    {
        /// <summary>
        /// When true, Translate destroys this component after a hierarchy pass; the single-field
        /// path returns before that point.
        /// </summary>
        [SerializeField] private bool deleteAfter = true;

        [Header("Specific")]
        [SerializeField] private TextMeshProUGUI toTranslate;

        /// <summary>
        /// Keyed by GameObject and holding the text as it was before the first translation, "loc:"
        /// included; only the first string seen for each object is kept.
        /// </summary>
        private Dictionary<GameObject, string> originalStringLookup;

        private void Start()
        {
            originalStringLookup = new Dictionary<GameObject, string>();
            Translate();
        }

        public void Translate()
        {
            // With a specific target, only that field is translated: it is neither recorded for
            // Refresh nor followed by self-destruction.
            if (toTranslate != null)
            {
                // Every "loc:" occurrence is removed, not only a leading one, so "loc:menu_start"
                // is looked up as "menu_start".
                toTranslate.text = Loc.Translate(toTranslate.text.Replace("loc:", ""));
                return;
            }

            //ui text
            List<Text> textUIArea = TextInChildren(transform);
            foreach (Text item in textUIArea)
            {
                if (!item) continue;

                // This uses Contains, unlike the dropdown check with StartsWith, so the marker may
                // sit anywhere in the string.
                if (item.text.Contains("loc:"))
                {
                    // The text is recorded before it is overwritten so Refresh can restore the
                    // tagged source string; if the object comes up again, the first recorded value
                    // wins.
                    if (!originalStringLookup.ContainsKey(item.gameObject)) originalStringLookup.Add(item.gameObject, item.text);
                    item.text = Loc.Translate(item.text.Replace("loc:", ""));
                }
            }

            //textmesh ui text
            List<TextMeshProUGUI> meshText = TextMeshInChildren(transform);
            foreach (TextMeshProUGUI item in meshText)
            {
                if (!item) continue;
                if (item == null) continue;
                if (item.text == null) continue;

                if (item.text.Contains("loc:"))
                {
                    if (!originalStringLookup.ContainsKey(item.gameObject)) originalStringLookup.Add(item.gameObject, item.text);
                    item.text = Loc.Translate(item.text.Replace("loc:", ""));
                }
            }

            //textmesh 3d text
            List<TextMeshPro> meshText3D = Text3DMeshInChildren(transform);
            foreach (TextMeshPro item in meshText3D)
            {
                if (!item) continue;

                if (item.text.Contains("loc:"))
                {
                    if (!originalStringLookup.ContainsKey(item.gameObject)) originalStringLookup.Add(item.gameObject, item.text);
                    item.text = Loc.Translate(item.text.Replace("loc:", ""));
                }
            }

            //textmesh drop downs
            List<TMP_Dropdown> dropDowns = TextMeshDropdownsInChildren(transform);
            foreach (TMP_Dropdown dropdown in dropDowns)
            {
                if (!dropdown) continue;

                // Dropdown options are translated in place without being recorded, so Refresh does
                // not restore them; only options that begin with the marker are touched.
                foreach (TMP_Dropdown.OptionData option in dropdown.options)
                {
                    if (option.text.StartsWith("loc:"))
                    {
                        option.text = Loc.Translate(option.text.Replace("loc:", ""));
                    }
                }
            }

            if (deleteAfter)
            {
                Destroy(this);
            }
        }

        public void Refresh()
        {
            // Before Start has run, nothing is recorded and this does nothing.
            if (originalStringLookup == null) return;

            foreach (KeyValuePair<GameObject, string> keyValue in originalStringLookup)
            {
                // Destroyed objects compare false here and are skipped. Each surviving object gets
                // its original written into whichever of the three text types it carries, so the
                // following Translate sees the "loc:" marker again.
                if (keyValue.Key)
                {
                    //ui text
                    Text uiText = keyValue.Key.GetComponent<Text>();
                    if(uiText) uiText.text = keyValue.Value;

                    //3d text
                    TextMeshPro text3d = keyValue.Key.GetComponent<TextMeshPro>();
                    if (text3d) text3d.text = keyValue.Value;
                    TextMeshProUGUI textUI = keyValue.Key.GetComponent<TextMeshProUGUI>();
                    if (textUI) textUI.text = keyValue.Value; 
                }
            }

            Translate();
        }

        /// <summary>
        /// Collects the Text on toSearch, every Text beneath it including those on inactive
        /// objects, and the result of recursing into each child; the three methods below follow the
        /// same pattern for their own types.
        /// </summary>
        List<Text> TextInChildren(Transform toSearch)
        {
            List<Text> uiTexts = new List<Text>();
            if (toSearch.GetComponent<Text>()) uiTexts.Add(toSearch.GetComponent<Text>());

            Text[] childText = (toSearch.GetComponentsInChildren(typeof(Text), true)) as Text[];
            if (childText != null) uiTexts.AddRange(childText);

            foreach(Transform child in toSearch)
            {
                uiTexts.AddRange(TextInChildren(child));
            }

            return uiTexts;
        }

        List<TextMeshProUGUI> TextMeshInChildren(Transform toSearch)
        {
            List<TextMeshProUGUI> uiTexts = new List<TextMeshProUGUI>();
            if (toSearch.GetComponent<TextMeshProUGUI>()) uiTexts.Add(toSearch.GetComponent<TextMeshProUGUI>());

            TextMeshProUGUI[] meshTexts = (toSearch.GetComponentsInChildren(typeof(TextMeshProUGUI), true)) as TextMeshProUGUI[];
            if(meshTexts != null) uiTexts.AddRange(meshTexts);

            foreach (Transform child in toSearch)
            {
                uiTexts.AddRange(TextMeshInChildren(child));
            }

            return uiTexts;
        }

        List<TextMeshPro> Text3DMeshInChildren(Transform toSearch)
        {
            List<TextMeshPro> texts = new List<TextMeshPro>();
            if (toSearch.GetComponent<TextMeshPro>()) texts.Add(toSearch.GetComponent<TextMeshPro>());

            TextMeshPro[] meshTexts = (toSearch.GetComponentsInChildren(typeof(TextMeshPro), true)) as TextMeshPro[];
            if (meshTexts != null) texts.AddRange(meshTexts);

            foreach (Transform child in toSearch)
            {
                texts.AddRange(Text3DMeshInChildren(child));
            }

            return texts;
        }

        List<TMP_Dropdown> TextMeshDropdownsInChildren(Transform toSearch)
        {
            List<TMP_Dropdown> dropDowns = new List<TMP_Dropdown>();
            if (toSearch.GetComponent<TMP_Dropdown>()) dropDowns.Add(toSearch.GetComponent<TMP_Dropdown>());

            TMP_Dropdown[] meshTexts = (toSearch.GetComponentsInChildren(typeof(TMP_Dropdown), true)) as TMP_Dropdown[];
            if (meshTexts != null) dropDowns.AddRange(meshTexts);

            foreach (Transform child in toSearch)
            {
                dropDowns.AddRange(TextMeshDropdownsInChildren(child));
            }

            return dropDowns;
        }
    }
}
