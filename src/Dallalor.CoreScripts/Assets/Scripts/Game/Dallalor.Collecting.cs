/*
 * Defines a base challenge asset whose hooks for catching, UI refresh, pausing, accepting,
 * starting, resetting and generating all do nothing here, so a challenge type gets behaviour only
 * by overriding them. Progress is kept in amountCaught against the toCatch target, with the active
 * and succeeded flags hidden from the Inspector.
 */
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.Collecting
{
    public class CollectingChallenge : ScriptableObject
    {
        [HideInInspector]
        public bool active;
        public Item.Type collectType;

        [HideInInspector]
        public bool succeeded;

        public ObjectAmount toCatch;
        [HideInInspector]
        public int amountCaught;
        [SerializeField]
        protected ItemListWeighted boobyPrizes;

        [Header("Generated Challenges")]
        [Tooltip("Generate this challenge's contents")]
        public bool dynamicChallenge;
        [Tooltip("How many seconds given for each item to be caught (used when generating challenge)")]
        [SerializeField]
        protected float perItemTime;
        [Tooltip("Possible options for how many to catch (used when generating challenge)")]
        [SerializeField]
        protected List<int> catchAmounts;

        public int perItemCashReward = 10;

        /// <summary>
        /// The base answer is never completed, so an override must supply the real check.
        /// </summary>
        public virtual bool CheckCompleted()
        {
            return false;
        }

        public virtual void Caught(GameObject caught)
        {

        }

        public virtual void UpdateUI()
        {

        }

        public virtual void Pause()
        {

        }

        public virtual void Accept()
        {

        }

        public virtual void Commence()
        {

        }

        public virtual void Reset()
        {

        }

        /// <summary>
        /// Clears the caught count so a reused asset starts from zero; an override that skips this
        /// base call keeps the old count.
        /// </summary>
        public virtual void Init()
        {
            amountCaught = 0;
        }

        public virtual void Generate(CollectionSave collectionData)
        {

        }

        public virtual bool IsLastMinute()
        {
            return false;
        }
    }
}
