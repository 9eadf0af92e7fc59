/*
 * Wraps a single float, zero by default, in an asset so scripts can share one value by reference.
 */
using UnityEngine;

namespace Dallalor.Core.DataObjects
{
    [CreateAssetMenu(fileName = "FloatValue", menuName = "Wonderville/Data Objects/Float Value", order = 2)]
    public class FloatValue : ScriptableObject
    {
        public float value;

        public FloatValue(float startVal)
        {
            value = startVal;
        }

        public FloatValue()
        {
        }
    }
}
