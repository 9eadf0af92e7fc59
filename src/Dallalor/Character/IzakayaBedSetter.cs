/*
 * Marks the scene's Bed as the izakaya bed once the GameLocation reports loaded, polling each
 * frame from Start. Nothing changes if no Bed exists.
 */
using System.Collections;
using UnityEngine;

namespace Dallalor.Character
{
    public class IzakayaBedSetter : MonoBehaviour
    {
        private void Start()
        {
            StartCoroutine(WaitForLevelLoad());
        }

        IEnumerator WaitForLevelLoad()
        {
            Dallalor.Core.GameLocation location = FindObjectOfType<Dallalor.Core.GameLocation>();
            while (!location.loaded)
            {
                yield return null;
            }

            Bed bed = FindObjectOfType<Bed>();
            if (bed)
            {
                bed.izakayaBed = true;
            }
        }
    }
}
