/*
 * Base for asset-based blueprint rules: each rule gives a text description, tests a maker
 * creation, and can optionally clean up scene objects it made.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Maker
{
    public abstract class BlueprintRule : ScriptableObject
    {
        public abstract string GetRuleInfo();
        public abstract bool Check(MakerCreation creation);

        public virtual void CleanUpScene()
        {
            
        }
    }
}
