/*
 * Holds the amount of cash that a money bag adds when used.
 */
using UnityEngine;

namespace Dallalor.Backpack
{
    public class MoneyBag : MonoBehaviour
    {
        public int value;
    }
}
