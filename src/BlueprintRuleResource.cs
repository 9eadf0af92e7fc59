/*
 * Rule that passes when enough of the creation's children have a resource cost object matching
 * both the configured item type and resource type.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Maker
{
    [CreateAssetMenu(fileName = "BPRule_Resource", menuName = "Blueprints/Rule: Resource Required", order = 1)]
    public class BlueprintRuleResource : BlueprintRule
    {
        [SerializeField] private int piecesRequired = 4;

        [SerializeField] private Item.Type itemType;
        [SerializeField] private Item.ResourceType resourceType;
        
        public override string GetRuleInfo()
        {
            // The label uses the resource type when it isn't None, otherwise the item type. Either
            // is lowercased to form part of a localization key.
            string type = resourceType != Item.ResourceType.None ? resourceType.ToString().ToLowerInvariant() : itemType.ToString().ToLowerInvariant();
            return Loc.Translate("maker_using_resource") + " " + piecesRequired.ToString() + " x " + Loc.Translate("makerrequest_resourcetype_" + type);
        }

        public override bool Check(MakerCreation creation)
        {
            ItemBase item = null;
            float count = 0;
            float allCount = 0;
            foreach (Transform child in creation.transform)
            {
                ItemBase childItem = child.GetComponent<ItemBase>();
                // Each child's resource cost object must carry an ItemBase, and its type and
                // resource type are both compared with the configured pair.
                item = childItem.GetResourceCost().GetComponent<ItemBase>();
                if (item.resourceType == resourceType && item.type == itemType)
                {
                    count++;
                }

                if (childItem.GetType() != typeof(Pattern))
                {
                    allCount++;
                }
            }

            // Example: piecesRequired 4 and five matching children gives count 5, so the rule
            // passes.
            return count >= piecesRequired;
        }
    }
}
