/*
 * Handles shovel hits on the raycast target in a fixed order. First, every item spawner on the
 * target is hit. Otherwise outdoor ground gets a new hole, whose prefab is looked up by the
 * ground's shared material. Otherwise an existing hole is filled. Digging and filling both spawn
 * an optional effect that is destroyed after 3 seconds.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Gardening
{
    public class Shovel : EquipmentRaycast
    {
        [Header("Shovel"), SerializeField] private List<MaterialObject> holeLookup;
        [SerializeField] private GameObject fxPrefab;
        
        public override void AnimHit()
        {
            base.AnimHit();
            if (interactObject)
            {
                var spawner = interactObject.GetComponents<ItemSpawner>();
                if (spawner.Any())
                {
                    foreach (var item in spawner)
                    {
                        item.Hit(gameObject);
                    }
                    return;
                }
                // Ground hit indoors skips digging and falls through to the hole check below.
                if (interactObject.layer == LayerMask.NameToLayer("Ground") && !FindObjectOfType<GameLocation>().locationData.indoors)
                {
                    var mat = interactObject.GetComponent<MeshRenderer>().sharedMaterial;

                    // Matches by shared material reference. A ground material with no entry digs
                    // nothing, and with several entries the first one listed is used.
                    var holes = holeLookup.Where((h) => h.key == mat);
                    if (!holes.Any())
                    {
                        return;
                    }

                    var newHole = Instantiate(holes.ToList()[0].value, GetHitLocation(), Quaternion.identity).GetComponent<Hole>();
                    newHole.Dig();
                    
                    //Check if we need to play any fx when digging a hole
                    if (fxPrefab)
                    {
                        Destroy(Instantiate(fxPrefab, GetHitLocation(), Quaternion.identity), 3f);
                    }
                    
                    return;
                }

                var hole = interactObject.GetComponent<Hole>();
                if (hole)
                {
                    hole.Fill();
                    
                    //Check if we need to play any fx when filling a hole
                    if (fxPrefab)
                    {
                        Destroy(Instantiate(fxPrefab, GetHitLocation(), Quaternion.identity), 3f);
                    }
                }
            }
        }
    }
}
