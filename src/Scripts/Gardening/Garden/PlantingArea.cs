/*
 * Base planting area that accepts a seed only when the seed's ground type equals its own Farm or
 * Hole type. Its Plant always reports success.
 */
using Dallalor.Gardening;
using UnityEngine;

namespace Dallalor.Gardening
{
    public class PlantingArea : MonoBehaviour
    {
         [SerializeField] protected Type areaType;
         
         public enum Type
         {
              Farm, Hole
         }

         public virtual bool CanPlant(Seed seed)
         {
              return seed.groundType == areaType;
         }

         public virtual bool Plant(GameObject plant)
         {
              return true;
         }
    }
}
