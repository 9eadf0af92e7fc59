/*
 * Wraps a single string, empty by default, in an asset so scripts can share one value by
 * reference.
 */
using UnityEngine;

namespace Dallalor.Core.DataObjects
{
    [CreateAssetMenu(fileName = "StringValue", menuName = "Wonderville/Data Objects/String Value", order = 2)]
    public class StringValue : ScriptableObject
    {
        public string value = "";

        public StringValue(string startVal)
        {
            value = startVal;
        }

        public StringValue()
        {
        }
    }
}
