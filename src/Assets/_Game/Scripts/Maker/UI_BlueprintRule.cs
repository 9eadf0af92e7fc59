/*
 * Shows one blueprint rule as a row with an icon and text, and can mark whether a given creation
 * passes it.
 */
using Dallalor.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace Dallalor.Maker
{
    public class UI_BlueprintRule : MonoBehaviour
    {
        [SerializeField] private GameObject checkBox;
        [SerializeField] private GameObject tick;
        [SerializeField] private RawImage icon;
        [SerializeField] private TextMeshProUGUI ruleText;
        [SerializeField] private Texture2D sizeRuleIcon;
        [SerializeField] private Texture2D pieceRuleIcon;
        private BlueprintRule rule;

        /// <summary>
        /// Size rules use the fixed size icon. Each Init stores the rule that ShowCompleted needs,
        /// so an Init must run first.
        /// </summary>
        public void Init(BlueprintRuleSize rule, bool showCheckBox)
        {
            this.icon.texture = this.sizeRuleIcon;
            this.ruleText.text = rule.GetRuleInfo();
            checkBox.SetActive(showCheckBox);
            this.rule = rule;
        }

        public void Init(BlueprintRulePiece rule, int index, bool showCheckBox)
        {
            checkBox.SetActive(showCheckBox);
            // Piece rules show the thumbnail of the required piece.
            this.icon.texture = Globals.contentManager.GetThumbnail(rule.piece);
            this.ruleText.text = rule.GetRuleInfo();
            this.rule = rule;
        }

        public void Init(BlueprintRuleResource rule, int index, bool showCheckBox)
        {
            checkBox.SetActive(showCheckBox);
            this.icon.texture = this.pieceRuleIcon;
            this.ruleText.text = rule.GetRuleInfo();
            this.rule = rule;
        }

        public void ShowCompleted(MakerCreation creation)
        {
            this.checkBox.SetActive(true);
            // The check box is forced visible whatever Init chose, and the tick shows whether the
            // creation currently passes the rule.
            tick.SetActive(rule.Check(creation));
        }
    }
}
