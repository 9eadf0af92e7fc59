/*
 * Empty component type, passed optionally into FishingArea.GetRandomFish for catch probabilities.
 */
using UnityEngine;

namespace Dallalor.Fishing {
    public class FishingBait : MonoBehaviour {
    }
}
