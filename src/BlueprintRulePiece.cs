/*
 * Rule that counts the creation's direct children whose item guid matches the guid on the chosen
 * piece prefab. It passes on at least the set amount, or on exactly that amount when mustBeSame is
 * on.
 */
using System.Globalization;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Maker
{
    [CreateAssetMenu(fileName = "BPRule_Piece", menuName = "Blueprints/Rule: Contains Piece", order = 1)]
    public class BlueprintRulePiece : BlueprintRule
    {
        public GameObject piece;
        [SerializeField] private int amount;
        [SerializeField] private bool mustBeSame = false;
        
        public override string GetRuleInfo()
        {
            return amount.ToString(CultureInfo.InvariantCulture) + " x " + Loc.Translate(piece);
        }

        public override bool Check(MakerCreation creation)
        {
            ItemBase pieceInfo = piece.GetComponent<ItemBase>();
            int count = 0;
            // Every direct child must carry an ItemBase. Counting stops early once the amount is
            // reached, unless an exact count is required. Example: amount 2, mustBeSame true and
            // three matching children gives 3, so the check fails.
            foreach (Transform child in creation.transform)
            {
                if(child.GetComponent<ItemBase>().guid == pieceInfo.guid)
                {
                    count++;

                    if (count >= amount && !mustBeSame)
                        break;
                }
            }
            if (mustBeSame)
                return count == amount;
            if (count < amount)
                return false;
            
            return true;
        }
    }
}
