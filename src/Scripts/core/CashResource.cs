/*
 * A component with only a public exchange rate, 200 by default.
 */
using UnityEngine;

namespace Dallalor.Core
{
    public class CashResource : MonoBehaviour
    {
        public float exchangeRate = 200f;
    }
}
