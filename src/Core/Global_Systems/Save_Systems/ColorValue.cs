/*
 * Wraps a single colour, white by default, in an asset so several items can share it by reference.
 */
using UnityEngine;

namespace Dallalor.Core.DataObjects
{
    [CreateAssetMenu(fileName = "ColorValue", menuName = "Wonderville/Data Objects/Color Value", order = 2)]
    public class ColorValue : ScriptableObject
    {
        public Color color = Color.white;

        public ColorValue(Color color)
        {
            this.color = color;
        }

        public ColorValue()
        {
        }
    }
}
