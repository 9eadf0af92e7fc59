/*
 * Shared behaviour for held items that drive the owner's Animator. Equip must run first: it
 * records the owner, finds the Animator in the owner's children and, over the following frames,
 * weights up the item's animation layer. Use plays the use state and sets stateBool. AnimEnd,
 * fired from the animation, marks the use complete, and only after that does StopUsing schedule
 * StopWait to clear the animator flags at the next end of frame. UnEquip zeroes the item's layer
 * weight.
 */
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Equipment
{
    public class EquipmentBase : MonoBehaviour
    {
        public EquipmentType equipmentType;
        protected bool equipped;
        public int level;
        public AttachLocation attachLocation;
        [HideInInspector] public Transform attachedTransform;
        public Vector3 attachOffset;
        public float attachScale = 1;
        public Transform scaleObject;
        public string equipStateOverride;
        [SerializeField] private string animationLayer = "EquippedUpper";

        [Header("Using")]
        [FormerlySerializedAs("state")] public string avatarUseState;

        [Tooltip("Use a Trigger to transition to animation, not a bool")]
        [SerializeField] protected bool setTrigger;
        [SerializeField] protected string stateName;
        [SerializeField] protected string failStateName;
        [SerializeField] private string stateBool;
		[HideInInspector] public GameObject owner;
        protected Avatar _avatar;
        protected Animator anim;

        [SerializeField] protected float useSoundDelay = 0;
        [FMODUnity.EventRef]
		[SerializeField] protected string useSound = "";
        
        [Header("Repeating")] public bool scaleOnEquip = true;

        /// <summary>
        /// Set only by AnimEnd and cleared by Use and StopWait, so StopUsing is ignored while a use
        /// animation has not yet finished.
        /// </summary>
        protected bool hasBeenUsed;

        public virtual void Use()
        {
            hasBeenUsed = false;
            if (!_avatar)
            {
                // Fetched on the first use and cached.
                _avatar = owner.GetComponent<Avatar>();
            }

            anim.Play(stateName);
            
            if (!string.IsNullOrEmpty(stateBool))
            {
                anim.SetBool(stateBool, true);
            }
        }

        /// <summary>
        /// Not started here. Subclasses start it to play useSound at the item's position after
        /// useSoundDelay seconds.
        /// </summary>
        protected IEnumerator PlayUseSound()
        {
            yield return new WaitForSeconds(useSoundDelay);
            FMODUnity.RuntimeManager.PlayOneShot(useSound, transform.position);
        }

        public virtual void StopUsing()
        {
            if (hasBeenUsed)
            {
                owner.GetComponent<Avatar>().StartCoroutine(StopWait());
            }
        }

        private IEnumerator StopWait()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            
            yield return wait;

            if (!setTrigger && !string.IsNullOrEmpty(avatarUseState))
            {
                anim.SetBool(avatarUseState, false);
            }
            if (!string.IsNullOrEmpty(stateBool))
            {
                anim.SetBool(stateBool, false);
            }

            // Clears any pending halt trigger so it does not stay set after the use ends.
            anim.ResetTrigger("halt");

            hasBeenUsed = false;
        }

        //called when put in inventory
        public virtual void Equip(GameObject owner)
        {
            equipped = true;

            this.owner = owner;
            anim = owner.GetComponentInChildren<Animator>();

            owner.GetComponent<Avatar>().StartCoroutine(CycleLayersToggle());
        }

        private IEnumerator CycleLayersToggle()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            // Starts at layer 1, leaving the base layer alone, and handles one layer per frame.
            // The layer matching animationLayer gets weight 1 and every other layer gets 0; if the
            // name is not found (index -1), they all end at 0.
            for (int i = 1; i < anim.layerCount; i++)
            {
                anim.SetLayerWeight(i, anim.GetLayerIndex(animationLayer) == i ? 1 : 0);
                yield return wait;
            }
        }

        //UI inventory usage
        public virtual void UnEquip()
        {
            // Skipped when no layer name is set.
            if (animationLayer != "")
            {
                anim.SetLayerWeight(anim.GetLayerIndex(animationLayer), 0);
            }
        }
        
        //Default UseAnimation Frame events
        public virtual void AnimStart()
        {
            
        }

        public virtual void AnimEnd()
        {
            hasBeenUsed = true;
        }

        public virtual void AnimHit()
        {
            
        }
    }
}
