/*
 * Handles casting, line drawing and bait for the equipped rod. Use checks that the spot ahead of
 * the avatar is water. AnimStart then starts the interaction and spawns the bob there, and Update
 * stretches a thin line mesh from the rod tip to the bob while one exists. Succeed opens the
 * reeling minigame and spends one bait. Fail, Pull and GameFinished tear the cast down again; Use
 * disables Pull and Fail enables it again.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Fishing
{
    public class FishingRod : EquipmentBase
    {
        [SerializeField] GameObject reelObject;
        [SerializeField] GameObject bobPrefab;
        /// <summary>
        /// Set by AnimStart and cleared by Fail; while set, Update draws the line and Use skips
        /// casting.
        /// </summary>
        FishBob currentBob;
        [SerializeField] Transform tip;

        [Header("Mini-game Settings")]
        [Tooltip("How finished we are when the game starts")]
        public float startProgress = 0.25f;
        [Tooltip("How much reeling will increase progress")]
        public float reelPower = 0.2f;
        [Tooltip("How quickly rod stress increases when reeling")]
        public float rodStrength = 0.7f;
        [Tooltip("Rate at which progress decreases when reeling isn't happening")]
        public float progressDecreaseRate = 0.1f;
        [Tooltip("If the player isn't pulling while the fish is resisting, we decrease progress quicker by this multiplier")]
        [Range(1, 10)]
        public float progressDecreaseResistMulitplier = 2;
        [Tooltip("Rate at which stress decreases when reeling isn't happening")]
        public float stressDecreaseRate = 0.3f;
        [Tooltip("Reel Power is multiplied by this to give the amount progress increases when pulling correctly and reeling")]
        public float resistPullPowerMultiplier = 0.5f;
        [Tooltip("Reel Power is multiplied by this to give the amount progress increases when player is pushing correct direction during resist but not reeling")]
        public float resistDirectionPowerMultiplier = 0.15f;
        [Tooltip("The speed at which the visual of the fish moves to show the player is pulling")]
        public float pullingProgressSpeed = 1;

        [SerializeField] GameObject minigamePrefab;
        FishingGameNew minigame;
        Dallalor.Player.Avatar avatar;

        [SerializeField] GameObject linePrefab;
        GameObject line;
        Mesh lineMesh;
        
        /// <summary>
        /// Read by the minigame's prize logic; cleared by ReduceBait when the count runs out.
        /// </summary>
        [HideInInspector] public FishingBait equippedBait;
        int baitAmount;
        /// <summary>
        /// Set by FailCast so that AnimStart spawns no bob for a cast that found no water.
        /// </summary>
        bool castFailed;
        Vector3 fishingTargetLocation;
        /// <summary>
        /// Pull returns at once while this is false; Use clears it on each cast and Fail sets it
        /// again.
        /// </summary>
        [HideInInspector] public bool canPull;

        /// <summary>
        /// Creates the minigame, makes it the avatar's interaction target, starts it with this rod,
        /// then spends one bait on the hooked fish.
        /// </summary>
        public void Succeed(Fish fish, bool treasure)
        {
            minigame = Instantiate(minigamePrefab).GetComponent<FishingGameNew>();
            avatar.SetInteractObject(minigame.gameObject);
            avatar.StartInteraction();
            minigame.StartGame(fish, this, treasure);
            ReduceBait();
        }

        /// <summary>
        /// Ends the fishing pose and the interaction, drops the bob reference and the line, and
        /// lets Pull run again.
        /// </summary>
        public void Fail()
        {
            avatar.GetComponentInChildren<Animator>().SetBool("fishing", false);
            avatar.StopInteraction(this.gameObject);
            currentBob = null;
            Destroy(line);
            canPull = true;
        }

        /// <summary>
        /// Defers Fail until the end of the current frame.
        /// </summary>
        public IEnumerator DelayFail()
        {
            yield return new WaitForEndOfFrame();
            Fail();
        }


        private void Update()
        {
            if(currentBob)
            {
                // The line is created the first frame a bob exists, at the rod's position; its
                // vertices are set from the next frame on.
                if(!line)
                {
                    line = Instantiate(linePrefab);
                    lineMesh = line.GetComponent<MeshFilter>().mesh;
                    line.transform.position = transform.position;
                }
                else
                {
                    // Sets four vertices relative to the line's position: two at the tip and two
                    // at the bob, each pair 0.02 apart in x to give the strip its width. The mesh
                    // must have at least four vertices.
                    Vector3[] vertices = lineMesh.vertices;

                    Vector3 tipPos = tip.position - line.transform.position;
                    vertices[0].x = tipPos.x;
                    vertices[0].y = tipPos.y;
                    vertices[0].z = tipPos.z;
                    vertices[1].x = vertices[0].x + 0.02f;
                    vertices[1].y = vertices[0].y;
                    vertices[1].z = vertices[0].z;

                    Vector3 bobPos = currentBob.transform.position - line.transform.position;
                    vertices[2].x = bobPos.x;
                    vertices[2].y = bobPos.y;
                    vertices[2].z = bobPos.z;
                    vertices[3].x = vertices[2].x + 0.02f;
                    vertices[3].y = vertices[2].y;
                    vertices[3].z = vertices[2].z;

                    lineMesh.vertices = vertices;
                    line.GetComponent<MeshFilter>().mesh = lineMesh;
                }
            }
        }
        

        public override void Use()
        {
            base.Use();
            castFailed = false;

            avatar = owner.GetComponent<Dallalor.Player.Avatar>();

            canPull = false;
            if(!currentBob)
            {
                // Box-casts down from 5 units ahead of and 2 units above the avatar, over up to 8
                // units, against the Ground and Water layers.
                RaycastHit[] hits = Physics.BoxCastAll(avatar.transform.position + (avatar.transform.forward * 5) + new Vector3 (0, 2, 0), new Vector3(0.1f, 0.1f, 0.1f), -Vector3.up, Quaternion.identity, 8, LayerMask.GetMask(new string[] { "Ground", "Water" }));
                if(hits.Length > 0)
                {
                    // Hits are sorted highest first; if the highest surface is not water, such as
                    // a ledge above a pond, the cast fails.
                    List<RaycastHit> rayHits = hits.ToList().OrderByDescending(h => h.point.y).ToList();
                    if(rayHits[0].collider.gameObject.layer != LayerMask.NameToLayer("Water"))
                    {
                        FailCast();
                        return;
                    }

                    // The highest water hit becomes the target; the list has at least one, since
                    // the first sorted hit was water.
                    RaycastHit waterHit = rayHits.Where(h => h.collider.gameObject.layer == LayerMask.NameToLayer("Water")).ToList()[0];
                    fishingTargetLocation = waterHit.point;

                    //Spawn reeling animation
                    reelObject.SetActive(true);
                }
                else
                {
                    FailCast();
                    return;
                }
            }
        }

        void FailCast()
        {
            castFailed = true;
            avatar.GetComponentInChildren<Animator>().Play(failStateName);
            StartCoroutine(DelayFail());
        }

        /// <summary>
        /// Does nothing after a failed cast; otherwise hides the HUD and spawns the bob at the
        /// target, facing the avatar's way and inactive until ShowBob enables it a frame later.
        /// </summary>
        public override void AnimStart()
        {
            if(castFailed)
                return;

            avatar.SetInteractObject(this.gameObject);
            avatar.StartInteraction();

            avatar.hud.SetActive(false, true);
            avatar.hud.FadeOut();
            
            GameObject newBob = Instantiate(bobPrefab);
            newBob.transform.position = fishingTargetLocation;
            newBob.transform.rotation = avatar.transform.rotation;

            currentBob = newBob.GetComponentInChildren<FishBob>();
            currentBob.rod = this;
            currentBob.targetLocation = fishingTargetLocation;

            newBob.SetActive(false);
            StartCoroutine(ShowBob(newBob));
        }

        IEnumerator ShowBob(GameObject bob)
        {
            yield return new WaitForEndOfFrame();
            bob.gameObject.SetActive(true);
        }

        /// <summary>
        /// The minigame passes false; on a loss its End stops the interaction itself.
        /// </summary>
        public void GameFinished(bool stopInteraction = true)
        {
            Pull();
            if(stopInteraction)
                avatar.StopInteraction(this.gameObject);
        }

        public override void UnEquip() //Overriden to pull on cast while equipped
        {
            base.UnEquip();
            Pull();
        }

        public override void Equip(GameObject owner)
        {
            base.Equip(owner);
            reelObject.SetActive(false);
        }

        public void Pull()
        {
            if(!canPull)
                return;

            if(currentBob)
            {
                //few cases for this turning off avatar's hud:
                //We are fishing so the minigame will turn it off, and it'll be turned on again after
                //We just cast where the hud is still on, so we need to turn it off if it doesn't have a bob - If we're casted into void
                //We just failed to throw, so we're canceling the fishing cycle, keep our hud on
                bool stillFishing = currentBob.Pull();
                // When the bob reports that fishing is over, the HUD is shown again from zero
                // alpha and faded in.
                if(!stillFishing)
                {
                    avatar.hud.SetAlpha(0);
                    avatar.hud.SetActive(true, true);
                    avatar.hud.FadeIn();
                }
            }

            if(line)
                Destroy(line);

            reelObject.SetActive(false);
        }

        public void SetBait(FishingBait bait, int amount)
        {
            equippedBait = bait;
            baitAmount = amount;
        }

        /// <summary>
        /// Spends one bait and writes the new count into the equipped item's data; at zero the
        /// attached bait name is set to empty and the rod drops its bait, so 1 left becomes 0 and
        /// the bait is cleared.
        /// </summary>
        public void ReduceBait()
        {
            if(!equippedBait)
                return;

            InventoryItemDataFishingRod inventoryData = owner.GetComponent<Dallalor.Player.Avatar>().inventory.equipped.itemData as InventoryItemDataFishingRod;
            baitAmount--;
            inventoryData.attachedBaitAmount = baitAmount;

            if(baitAmount <= 0)
            {
                inventoryData.attachedBait = "";
                equippedBait = null;
                baitAmount = 0;
            }

            owner.GetComponent<Dallalor.Player.Avatar>().inventory.equipped.itemData = inventoryData;
        }

        /// <summary>
        /// Clears only the rod's own bait fields; the inventory item data is not updated here.
        /// </summary>
        public void RemoveBait()
        {
            equippedBait = null;
            baitAmount = 0;
        }


    }
}
