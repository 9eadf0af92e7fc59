using Dallalor.Core;
using System;
using UnityEngine;

namespace Dallalor.Player
{
    /// <summary>
    /// Adds enabled InputReceiver objects inside the trigger to avatar.interactTriggerObjects. This
    /// class only adds to that list and never removes from it.
    /// </summary>
    public class PlayerInteractDetection : MonoBehaviour
    {
        [HideInInspector]
        public Avatar avatar;

        // Use this for initialization
        void Start()
        {
            avatar = GetComponentInParent<Avatar>();
        }

        // Every frame that we're inside the interactable area, add the object to the list of objects that we can interact with
        // The list can then be viewed to decide what to interact with.
        private void OnTriggerStay(Collider col)
        {
            if (!avatar)
            {
                return;
            }
            var receiver = col.gameObject.GetComponent<InputReceiver>();

            if (!receiver || receiver.enabled == false)
            {
                return;
            }

            // Receivers flagged disableWithEquipment are ignored while equipment is carried and
            // active.
            if (avatar.carriedEquipment && avatar.carriedEquipment.activeInHierarchy && receiver.disableWithEquipment)
            {
                return;
            }

            // OnTriggerStay fires every physics step, so the Contains check keeps each object in
            // the list once.
            if (!avatar.interactTriggerObjects.Contains(col.gameObject))
            {
                avatar.interactTriggerObjects.Add(col.gameObject);
            }

        }




    }
}
