/*
 * Shows a maker blueprint in the info panel. After the base fill, it replaces the price, name and
 * description with blueprint-specific values and rebuilds one rule row per blueprint rule.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;
using Dallalor.Core;
using Dallalor.Maker;

namespace Dallalor.UICore
{
    public class UI_InfoPanelBlueprint : UI_InfoPanel
    {
        [Header("Blueprint")]
        [SerializeField] Transform ruleHolder = null;
        [FormerlySerializedAs("sizeRuleUIPrefab")]
        [SerializeField] GameObject ruleUIPrefab = null;


        public override void Show(GameObject selected, Player.Avatar avatar)
        {
            base.Show(selected, avatar);

            MakerBlueprint blueprint = selected.GetComponent<MakerBlueprint>();

            if (priceText)
            {
                // The unlock price is formatted with the invariant culture, so the number looks
                // the same in every locale.
                priceText.text = $"{Loc.GetSpriteCodeFor("currency_normal")} {blueprint.unlockPrice.ToString(CultureInfo.InvariantCulture)}";
            }

            if(unlockedTag)
            {
                unlockedTag.SetActive(avatar.HasUnlocked(selected));
            }

            // Name and description use bp_ keys built from the blueprint id. They replace the base
            // values without a translation check.
            itemNameText.text = Loc.Translate("bp_" + blueprint.id);

            if (itemDescriptionText)
            {
                itemDescriptionText.text = Loc.Translate("bp_" + blueprint.id + "_description");
            }

            // Old rule rows are destroyed before new ones are added. Each rule is initialised by
            // its concrete type, and a rule matching none of the three types leaves its row
            // uninitialised.
            foreach (Transform child in ruleHolder.transform)
            {
                Destroy(child.gameObject);
            }
            
            foreach (BlueprintRule rule in blueprint.rules)
            {
                GameObject go = Instantiate(ruleUIPrefab, ruleHolder);
                UI_BlueprintRule f = go.GetComponent<UI_BlueprintRule>();

                BlueprintRuleSize rsize = rule as BlueprintRuleSize;
                if (rsize)
                {
                    f.Init(rsize, false);
                }
                BlueprintRulePiece rPiece = rule as BlueprintRulePiece;
                if (rPiece)
                {
                    f.Init(rPiece, 0, false);
                }
                BlueprintRuleResource rRes = rule as BlueprintRuleResource;
                if(rRes)
                {
                    f.Init(rRes, 0, false);
                }
            }

        }
    }
}
