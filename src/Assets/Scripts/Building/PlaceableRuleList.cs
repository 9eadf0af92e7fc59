/*
 * Chooses the placement rule for an object, first match wins: the item's own override, then a rule
 * named exactly like the item variant, then one whose name prefixes the lowercased variant, then
 * one named after the lowercased maker category, then the first scale rule the object fits, then
 * the default. Objects without PlaceableItem get null.
 */
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Building
{
    [CreateAssetMenu(fileName = "PlaceableRuleList", menuName = "Wonderville/Items/Placeable Rule List")]
    public class PlaceableRuleList : ScriptableObject
    {
        [SerializeField] private List<PlaceableRule> rules;
        [SerializeField] private PlaceableRule defaultRule;
        private Dictionary<string, PlaceableRule> lookup;

        private List<PlaceableRule> scaleRules;

        public PlaceableRule GetRuleFor(GameObject obj)
        {
            if (!obj) return null;
            var pi = obj.GetComponent<PlaceableItem>();
            if (!pi) return null;
            if (pi.placeableRuleOverride) return pi.placeableRuleOverride;

            // The lookup is built once, on first use.
            if (lookup == null)
                GenerateLookup();

            var ib = obj.GetComponent<ItemBase>();

            var variant = ib.variant;

            if (variant != "" && variant != "empty" && variant != null)
            {
                if (lookup.ContainsKey(variant)) return lookup[variant];

                // Example: variant "Chair_Red" becomes "chair_red", which matches a rule named
                // "chair". The keys themselves are not lowercased.
                foreach (var kvp in lookup)
                    if (variant.ToLowerInvariant().StartsWith(kvp.Key))
                        return kvp.Value;
            }

            if (lookup.ContainsKey(ib.makerCategory.ToString().ToLowerInvariant()))
                return lookup[ib.makerCategory.ToString().ToLowerInvariant()];
            
            // Scale rules are tried in list order.
            foreach (var r in scaleRules)
                if ((r as PlaceableRuleScale).FitsRule(obj))
                    return r;

            return defaultRule;
        }


        private void GenerateLookup()
        {
            lookup = new Dictionary<string, PlaceableRule>();
            scaleRules = new List<PlaceableRule>();

            // Scale rules go to their own list. All other rules are keyed by asset name, so those
            // names must be unique, because Dictionary.Add throws on a repeat.
            foreach (var rule in rules)
                if (rule as PlaceableRuleScale)
                    scaleRules.Add(rule);
                else
                    lookup.Add(rule.name, rule);
        }
    }
}
