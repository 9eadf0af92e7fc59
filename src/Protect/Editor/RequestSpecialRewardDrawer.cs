/*
 * Serializable reward entry holding a GameObject item, an integer friendship requirement and a
 * flag marking whether it is an unlock.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Quests;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using UnityEngine.Events;


namespace Dallalor.Core
{
    [System.Serializable]
    public struct RequestSpecialReward
    {
        public GameObject item;

        public int friendshipRequirement;

        public bool isUnlock;
    }
}
