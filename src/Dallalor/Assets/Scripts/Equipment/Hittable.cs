/*
 * Marks an object as hittable by equipment of a matching type and at least a given level, and can
 * hand both checks to a linked Hittable.
 */
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Equipment
{
    public class Hittable : MonoBehaviour
    {
        [Tooltip("Priority helps define what hittables get checked first when there are multiple results in a potential equipment action")]
        public int priority;
        [Tooltip("Linked hittable is the one with the item spawner, if we have one linked, we send hit responses to that instead")]
        [SerializeField] Hittable linkedHittable;
        public EquipmentType equipmentType;
        public int equipmentLevel;

        /// <summary>
        /// With no equipment the hit is accepted without any check; otherwise the linked hittable,
        /// when set, handles it through its own Hit.
        /// </summary>
        public virtual bool Hit(GameObject equipment)
        {
            if (equipment)
            {
                if (linkedHittable)
                {
                    return linkedHittable.Hit(equipment);
                }
                else
                {
                    return TryHit(equipment); 
                }
            }

            return true;
        }

        public virtual bool TryHit(GameObject equipment)
        {
            Hittable selectedHittable = this;

            if(linkedHittable)
            {
                selectedHittable = linkedHittable;
            }

            // Type and level come from the linked hittable when one is set, but the thought is
            // shown against this object. A type mismatch fails silently, while a level that is too
            // low shows the thought on the owner's HUD.
            EquipmentBase e = equipment.GetComponent<EquipmentBase>();

            if (e.equipmentType != selectedHittable.equipmentType)
            {
                return false;
            }

            if (e.level < selectedHittable.equipmentLevel)
            {
                e.owner.GetComponent<Player.Avatar>().hud.ShowThought(Player.UI_HUDMessages.ThoughtType.Equipment, gameObject, selectedHittable.equipmentType);
                return false;
            }

            return true;
        }

    }
}
