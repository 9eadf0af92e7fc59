using UnityEngine;
using Dallalor.Items;
using Dallalor.Core;
using Dallalor.Buildings;
using Dallalor.Quests;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Tutorial;
using Dallalor.Apartment;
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
