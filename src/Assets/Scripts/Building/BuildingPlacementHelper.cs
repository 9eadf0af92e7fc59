/*
 * Runs the builder's placement flow. Show keeps this object alive across scene loads, spawns a
 * follower bound to the builder villager and sends the player to the placement start location.
 * During placement the builder speaks through forced dialogs. StampBuilding waits for the player's
 * interaction to end, then spawns the building and starts placement mode. Cancel removes the
 * builder's followers and this helper.
 */
using System.Collections;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Building
{
    public class BuildingPlacementHelper : MonoBehaviour
    {
        public GameObject toPlace;

        [SerializeField]
        private VillagerData builderCharacter;
        [SerializeField]
        private GameObject followPrefab;
        [SerializeField]
        private GameLocationData placementStartLocation;

        [HideInInspector]
        public bool showing;

        private Coroutine waitRoutine;
        private float lastLocationWarning;

        public void Show()
        {
            // Kept across scene loads so Cancel and StampBuilding can still be called after
            // travelling to the start location.
            DontDestroyOnLoad(gameObject);
            showing = true;
            var follower = Instantiate(followPrefab);
            follower.GetComponent<Follower>().villager = builderCharacter;
            FindObjectOfType<LevelManager>().GoToLocation(placementStartLocation);
        }

        public void ShowConfirmDialog()
        {
            // The builder is found by GameObject name, so the scene object must be named exactly
            // like the VillagerData asset.
            var pc = GameObject.Find(builderCharacter.name);
            var iobj = pc.GetComponent<Villager>();
            
            iobj.StartForcedDialog(Avatar.player0, "builder_dialog_final_place_confirm");
        }

        public void ShowCannotChangeLocation()
        {
            // Throttles the warning: if it was shown at t=10, any call before t=12 returns
            // silently.
            if (lastLocationWarning > Time.time - 2f) return;
            var pc = GameObject.Find(builderCharacter.name);
            var iobj = pc.GetComponent<Villager>();
            iobj.StartForcedDialog(Avatar.player0, "builder_dialog_cannot_enter_location");
            lastLocationWarning = Time.time;
        }

        public void Cancel()
        {
            var follower = FindObjectsOfType<Follower>();
            foreach(var f in follower)
                if(f.villager == builderCharacter) 
                    Destroy(f.gameObject);
            Destroy(this.gameObject, 0.1f);
            
            var loc = FindObjectOfType<GameLocation>();
            FindObjectOfType<LevelManager>().GoToLocation(loc.locationData);
            
        }

        public void StampBuilding()
        {
            // Only one stamp coroutine runs at a time; repeat calls are ignored until it finishes.
            if (waitRoutine != null) return;
            waitRoutine = StartCoroutine(WaitForDialogToEndToStamp());
        }

        IEnumerator WaitForDialogToEndToStamp()
        {
            var avatar = Avatar.player0;
            var wait = new WaitForEndOfFrame();
            // Polls each frame until the avatar's interact target is the avatar itself.
            while (avatar.currentInteractObject != avatar.gameObject)
                yield return wait;
            
            // The building spawns 6 units to the avatar's right, with no rotation.
            var b = Instantiate(toPlace, avatar.transform.position + avatar.transform.right * 6, Quaternion.identity);
            b.GetComponent<House>().avatar = avatar;
            avatar.EnterPlacementMode(b, null, false);

            waitRoutine = null;
        }
    }
}
