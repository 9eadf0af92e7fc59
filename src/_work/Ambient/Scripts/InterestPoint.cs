/*
 * Registers its GameObject with the scene's GameLocation, checking again at the end of each frame
 * until one exists. It then removes only this component.
 */
using System.Collections;
using UnityEngine;

namespace Dallalor.World
{
  public class InterestPoint : MonoBehaviour
  {
    Core.GameLocation location;
    void Start()
    {
      location = FindObjectOfType<Core.GameLocation>();
      StartCoroutine(WaitForLevelLoad());
    }

    IEnumerator WaitForLevelLoad()
    {
      while (!location)
      {
        yield return new WaitForEndOfFrame();
        location = FindObjectOfType<Core.GameLocation>();
      }

      location.AddInterestPoint(gameObject);
      Destroy(this);
    }
  }
}
