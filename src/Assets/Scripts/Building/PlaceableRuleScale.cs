/*
 * Extends a placement rule with a size test on the object's first child mesh. The test averages
 * the chosen axes of the mesh bounds and compares the result with a threshold. The comparison is
 * either at-least or below, depending on greaterThan.
 */
using UnityEngine;

namespace Dallalor.Building
{
    [CreateAssetMenu(fileName = "PlaceableRuleScale", menuName = "Wonderville/Items/Placeable Rule with Scale")]
    public class PlaceableRuleScale : PlaceableRule
    {
        [Header("Scale Attributes")] [SerializeField]
        private Axis dimensions;

        [SerializeField] private float averageDimension;
        [SerializeField] private bool greaterThan;

        //Bool return should be "can fit rule or no"
        public bool FitsRule(GameObject inObject)
        {
            var mf = inObject.GetComponentInChildren<MeshFilter>();
            if (!mf) mf = inObject.GetComponentInChildren<MeshFilter>();
            // With no mesh filter the error is logged and the object counts as fitting, so the
            // list picks this rule for it.
            if (!mf)
            {
                Debug.LogError("Couldn't check rules for object " + inObject.name + " due to missing mesh filter");
                return true;
            }

            // sharedMesh bounds are in the mesh's local space, so the object's transform scale is
            // not applied.
            var bounds = mf.sharedMesh.bounds;

            switch (dimensions)
            {
                case Axis.XYZ:
                    if ((bounds.size.x + bounds.size.y + bounds.size.z) / 3f >= averageDimension && greaterThan)
                        return true;
                    if ((bounds.size.x + bounds.size.y + bounds.size.z) / 3f < averageDimension && !greaterThan)
                        return true;
                    return false;
                case Axis.XZ:
                    // Example: size x=2, z=4 averages to 3. With averageDimension 3 and
                    // greaterThan set, this returns true, because the check is inclusive.
                    if ((bounds.size.x + bounds.size.z) / 2f >= averageDimension && greaterThan) return true;
                    if ((bounds.size.x + bounds.size.z) / 2f < averageDimension && !greaterThan) return true;
                    return false;
                case Axis.Y:
                    if (bounds.size.y >= averageDimension && greaterThan) return true;
                    if (bounds.size.y < averageDimension && !greaterThan) return true;
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Selects which bounds sizes are averaged: X and Z, all three, or Y alone.
        /// </summary>
        private enum Axis
        {
            XZ,
            XYZ,
            Y
        }
    }
}
