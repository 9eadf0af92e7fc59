/*
 * Serializable stat check that pairs a StringValue stat with an integer value in a single
 * inspector-editable entry.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Quests;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using UnityEngine.Events;


namespace Dallalor.Core.DataObjects
{
    [System.Serializable]
    public struct StatCheck
    {
        public StringValue stat;
        public int value;
    }
}
