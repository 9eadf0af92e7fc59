/*
 * Gives an item its placement behaviour: hooks fired when placement starts, completes and ends, a
 * short vertical wobble and effect on placing, a linked stat kept in step with placing and picking
 * up, and swapping the object for another content prefab. Placed runs the effects and side
 * effects, and the placer overload can hold them back until the placer object is gone.
 * PlacementStart stops a running wobble so its scale writes cannot overlap a new placement.
 * ReplaceWith carries position, rotation, children and name over to the replacement, registers it
 * with the location, then destroys this object.
 */
using Dallalor.Building;
using Dallalor.Quests;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Dallalor.Core.DataObjects
{
    public class PlaceableItem : ItemBase
    {
        [Header("Placeable Item")]
        public bool dontAllowPlacement;

        [Tooltip("Override the default placement grid step")]
        public bool snapToGrid = true;

        public bool allowRotation = true;

        public float maxDistanceFromPlayer;

        public UnityEvent placementStartActions;

        public UnityEvent placedActions;
        public UnityEvent placeEndActions;

        public UnityEvent levelLoadActions;

        [Header("Wobble")]
        [SerializeField] private bool wobble = true;

        [SerializeField]
        private string placedNarrativeTrigger;

        [SerializeField]
        private GameObject placedFXPrefab;
        private GameObject fx;
        public PlaceableRule placeableRuleOverride;

        [Header("UI")]
        public bool showMovePrompt = true;
        public float gridStepOverride;
        public float cameraDistance;
        public float cameraRotation;

        [Header("Size and Shape")]
        public Transform pivot;
        [HideInInspector]
        public Vector3 pivotOffset;
        [HideInInspector]
        public Vector2 dimensions;
        [HideInInspector]
        public AnimationCurve placedWobbleCurve;

        [Header("Linked stat")]
        [Tooltip("This stat is increased, and decreased when placed or removed")]
        [SerializeField]
        private StringValue placementStat;

        /// <summary>
        /// Classifies by the local size of the BoxCollider, with Big checked first: size (1.0, 0.5,
        /// 1.3) is Big because z reaches 1.2, and (0.7, 0.7, 0.9) is Medium because z is not under
        /// 0.8. With no collider the result is Medium.
        /// </summary>
        public ItemSize itemSize
        {
            get
            {
                BoxCollider bc = GetComponent<BoxCollider>();
                if (!bc)
                {
                    return ItemSize.Medium;
                }
                
                if (bc.size.x >= 1.2f || bc.size.y >= 1.2f || bc.size.z >= 1.2f)
                {
                    return ItemSize.Big;
                }

                if (bc.size.x < 0.8f && bc.size.y < 0.8f && bc.size.z < 0.8f)
                {
                    return ItemSize.Small;
                }

                return ItemSize.Medium;
            }
        }
        
        public enum ItemSize
        {
            Small,Medium,Big,
        }



        /// <summary>
        /// With playFX false the effect and wobble are skipped, but placedActions, the stat and the
        /// narrative trigger still run.
        /// </summary>
        public void Placed(bool playFX = true)
        {
            placedActions?.Invoke();

            if (placedFXPrefab && playFX)
            {
                fx = GameObject.Instantiate(placedFXPrefab, transform.position, Quaternion.identity);
                // The spawned effect is destroyed after four seconds.
                Destroy(fx, 4);
            }

            if( wobble & playFX)
            {
                // A running wobble is stopped first so that two coroutines never write the scale
                // at once.
                if (placeWobbleRoutine != null) StopCoroutine(placeWobbleRoutine);
                placeWobbleRoutine = StartCoroutine(AnimatePlace());
            }

            if (placementStat)
            {
                // Paired with the decrement in PickedUp, so the stat counts items currently
                // placed.
                GameStats.IncrementStat(placementStat.value, 1);
            }

            if (!string.IsNullOrEmpty(placedNarrativeTrigger))
            {
                NarrativeManager.instance.TriggerEvent(placedNarrativeTrigger,gameObject);
            }
        }
        
        public void Placed(PlacerObject placer,bool waitForEnd)
        {
            if (waitForEnd)
            {
                StartCoroutine(WaitForPlacerEnd(placer));
            }
            else
            {
                Placed();
            }
        }

        /// <summary>
        /// Polls once per frame. Unity's overloaded null check treats a destroyed object as null,
        /// so Placed runs on the first frame after the placer is destroyed.
        /// </summary>
        System.Collections.IEnumerator WaitForPlacerEnd(PlacerObject placer)
        {
            while (placer != null)
            {
                yield return null;
            }
            
            Placed();
        }

        public void PlacementStart()
        {
            placementStartActions?.Invoke();

            // Stops the wobble without resetting the scale or clearing the handle.
            if (placeWobbleRoutine != null) StopCoroutine(placeWobbleRoutine);
        }

        public void PickedUp()
        {
            if (placementStat)
            {
                GameStats.IncrementStat(placementStat.value, -1);
            }
        }

        public void EndPlacing()
        {
            placeEndActions?.Invoke();
           
        }

        Coroutine placeWobbleRoutine;
        /// <summary>
        /// The handle is cleared when the routine finishes, so later calls only stop a wobble that
        /// is still running.
        /// </summary>
        System.Collections.IEnumerator AnimatePlace()
        {
            float duration = 0.2f;
            float scaleAmount = 0.1f;

            float t = 0;
            
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < duration)
            {
                // Only Y is animated: with a curve value of 1 at the midpoint, Y becomes 1 + 0.1 ×
                // 1 = 1.1. X and Z are forced to 1.
                transform.localScale = new Vector3(1, 1 + scaleAmount * placedWobbleCurve.Evaluate(t / duration), 1);

                yield return wait;
                // Time advances after the wait, so the first frame samples the curve at 0.
                t += Time.deltaTime;
            }
            
            // Ends on unit scale, whatever the curve's final value.
            transform.localScale = new Vector3(1, 1, 1);
            placeWobbleRoutine = null;
        }

        public GameObject ReplaceWith(string guid)
        {
            ContentManager cMan = FindObjectOfType<ContentManager>();
            var prefabReplace = cMan.Search(guid);
            if (!prefabReplace)
            {
                Debug.LogError("Failed finding custom content to replace object with: guid " + guid);
                return null;
            }
            
            GameObject replacement = null;
            
            // Prefabs marked as templates are built through the content manager. Others are
            // instantiated directly.
            if (prefabReplace.GetComponent<ItemBase>().templateObject)
            {
                replacement = cMan.SpawnCustomObject(guid);
            }
            else
            {
                replacement = Instantiate(prefabReplace);
            }
            
            replacement.transform.position = this.transform.position;
            replacement.transform.rotation = this.transform.rotation;
            
            if (this.transform.childCount > 0)
            {
                GameObject fakeParent = new GameObject();
                fakeParent.transform.position = gameObject.transform.position;
                fakeParent.transform.rotation = gameObject.transform.rotation;
                                
                System.Collections.Generic.List<Transform> children = new System.Collections.Generic.List<Transform>();
                // The children are copied into a list first, because reparenting changes the child
                // collection during enumeration. With worldPositionStays true, each child keeps
                // its world pose.
                foreach(Transform child in this.transform.Cast<Transform>().ToList())
                {
                    child.SetParent(fakeParent.transform,true);
                    children.Add(child);
                }

                foreach (Transform child in children)
                {
                    // The children are attached to the replacement in their original order.
                    child.SetParent(replacement.transform, true);
                }
            }
            
            replacement.name = this.gameObject.name;
            GameLocation loc = GameObject.FindObjectOfType<GameLocation>();
            // The replacement is registered with the location before this object is destroyed.
            loc.ItemPlaced(replacement, true,false);

            Destroy(gameObject);

            return replacement;
        }

    }
}
