/*
 * Holds small serializable records used by Inspector-edited assets and save data: setting changes
 * and checks, pairings of strings, settings keys, materials or objects with values, season and
 * item-type tags, and attach points. Most records offer a copy constructor that copies each field,
 * and reference fields such as GameObjects and lists are then shared with the source, not cloned.
 * A small class tree wraps an action icon as either a sprite or a key name, and a float extension
 * method sits alongside.
 */
using Dallalor.Core.DataObjects;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Core.DataObjects
{
    [System.Serializable]
    public struct SettingChange
    {
        public string settingName;
        public string value;
        [Tooltip("When this change is used, its value will be the game's date")]
        public bool dayValue;
        [Tooltip("Increment this settings value?")]
        public bool increment;
        public int incrementAmount;

        /// <summary>
        /// Copies each field one by one; since this is a struct, plain assignment yields the same
        /// copy.
        /// </summary>
        public SettingChange(SettingChange from)
        {
            settingName = from.settingName;
            value = from.value;
            dayValue = from.dayValue;
            increment = from.increment;
            incrementAmount = from.incrementAmount;
        }
    }

    [System.Serializable]
    public struct SettingCheck
    {
        public string setting;
        public string stringValue;
        public int value;
        public bool invert;


        /// <summary>
        /// Same field-by-field copy as plain struct assignment; the strings are shared, which is
        /// harmless because strings are immutable.
        /// </summary>
        public SettingCheck(SettingCheck copyFrom)
        {
            setting = copyFrom.setting;
            stringValue = copyFrom.stringValue;
            value = copyFrom.value;
            invert = copyFrom.invert;
        }
    }

    [System.Serializable]
    public class ObjectAmount
    {
        public GameObject item;
        /// <summary>
        /// Defaults to one so an entry added without an amount counts a single object.
        /// </summary>
        public int amount = 1;
        public ObjectAmount(GameObject item, int amount)
        {
            this.item = item;
            this.amount = amount;
        }

        public ObjectAmount(ObjectAmount toCopy)
        {
            item = toCopy.item;
            amount = toCopy.amount;
        }

        /// <summary>
        /// Restates the default of one for callers that build an empty entry; item stays null until
        /// assigned.
        /// </summary>
        public ObjectAmount()
        {
            amount = 1;
        }
    }

    [System.Serializable]
    public class SeasonObjectAmount
    {
        public Season season;
        public ObjectAmount objectAmount;

        /// <summary>
        /// The copy shares the same ObjectAmount instance, so changing the amount through either
        /// record changes both. Because this is the only constructor, new SeasonObjectAmount() with
        /// no arguments does not compile.
        /// </summary>
        public SeasonObjectAmount(SeasonObjectAmount toCopy)
        {
            season = toCopy.season;
            objectAmount = toCopy.objectAmount;
        }
    }

    [System.Serializable]
    public class ObjectRange
    {
        public GameObject item;
        /// <summary>
        /// The Range attribute limits the value only in the Inspector; the constructors store
        /// whatever they are given, such as 1.5f, unchanged.
        /// </summary>
        [Range(0, 1)]
        public float amount;

        public ObjectRange(GameObject item, float amount)
        {
            this.item = item;
            this.amount = amount;
        }

        public ObjectRange(ObjectRange toCopy)
        {
            item = toCopy.item;
            amount = toCopy.amount;
        }

        /// <summary>
        /// Starts at 1f, the top of the Inspector range, whereas the bare field would start at 0.
        /// </summary>
        public ObjectRange()
        {
            amount = 1f;
        }
    }

    [System.Serializable]
    public struct ObjectObject
    {
        public GameObject key;
        public GameObject value;

        public ObjectObject(GameObject key, GameObject value)
        {
            this.key = key;
            this.value = value;
        }

        /// <summary>
        /// Copies both references, so the GameObjects themselves are shared.
        /// </summary>
        public ObjectObject(ObjectObject toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }
    }
    [System.Serializable]
    public struct ObjectObjectList
    {
        public GameObject key;
        public List<GameObject> values;

        public ObjectObjectList(GameObject key, List<GameObject> values)
        {
            this.key = key;
            this.values = values;
        }

        /// <summary>
        /// The values list is shared, not duplicated: adding to the copy's list also adds to the
        /// source's.
        /// </summary>
        public ObjectObjectList(ObjectObjectList toCopy)
        {
            key = toCopy.key;
            values = toCopy.values;
        }
    }

    [System.Serializable]
    public struct SeasonObject
    {
        public Season season;
        public GameObject item;
        public SeasonObject(SeasonObject toCopy)
        {
            season = toCopy.season;
            item = toCopy.item;
        }
    }



    [System.Serializable]
    public class StringInt
    {
        public int value;
        /// <summary>
        /// Starts as the empty string rather than null, so a fresh entry never has a null key.
        /// </summary>
        public string key = "";

        public StringInt(StringInt toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        public StringInt()
        {
            key = "";
            value = 0;
        }

        public StringInt(string name, int value)
        {
            key = name;
            this.value = value;
        }
    }

    [System.Serializable]
    public class StringValueInt
    {
        public StringValue key;
        public int value;

        public StringValueInt(StringValueInt toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        /// <summary>
        /// Unlike the string-keyed records, the key starts as null here, so callers must check it
        /// before use.
        /// </summary>
        public StringValueInt()
        {
            key = null;
            value = 0;
        }

        public StringValueInt(StringValue key, int value)
        {
            this.key = key;
            this.value = value;
        }
    }

    [System.Serializable]
    public class StringValueString
    {
        public StringValue key;
        public string value = "";

        public StringValueString(StringValueString toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        public StringValueString()
        {
            key = null;
            value = "";
        }

        public StringValueString(StringValue key, string value)
        {
            this.key = key;
            this.value = value;
        }
    }

    [System.Serializable]
    public class StringFloat
    {
        public float value;
        public string key = "";

        public StringFloat(StringFloat toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        public StringFloat(string key, float value)
        {
            this.key = key;
            this.value = value;
        }

        public StringFloat()
        {
            key = "";
            value = 0;
        }
    }

    [System.Serializable]
    public class StringSprite
    {
        public Sprite sprite;
        public string key = "";

        public StringSprite(StringSprite toCopy)
        {
            key = toCopy.key;
            sprite = toCopy.sprite;
        }

        public StringSprite(string key, Sprite sprite)
        {
            this.key = key;
            this.sprite = sprite;
        }

        public StringSprite()
        {
            key = "";
            sprite = null;
        }
    }

    [System.Serializable]
    public class StringString
    {
        public string key = "";
        public string value = "";

        public StringString(StringString toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        public StringString()
        {
            key = "";
            value = "";
        }

        public StringString(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        /// <summary>
        /// Builds an entry from a dictionary pair, for instance while iterating a
        /// Dictionary&lt;string, string&gt; to turn it into a serializable list.
        /// </summary>
        public StringString(KeyValuePair<string, string> pair)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }

    [System.Serializable]
    public class StringObject
    {
        public GameObject value;
        public string key = "";

        public StringObject(StringObject toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        public StringObject()
        {
            key = "";
            value = null;
        }

        public StringObject(string key, GameObject value)
        {
            this.key = key;
            this.value = value;
        }
    }

    [System.Serializable]
    public class MaterialObject
    {
        public Material key;
        public GameObject value;

        public MaterialObject(MaterialObject toCopy)
        {
            key = toCopy.key;
            value = toCopy.value;
        }

        public MaterialObject()
        {
            key = null;
            value = null;
        }

        public MaterialObject(Material key, GameObject value)
        {
            this.key = key;
            this.value = value;
        }
    }

    /// <summary>
    /// Pairs an attach location with the Transform that serves as that joint; it has no
    /// constructor, so both fields start at their defaults.
    /// </summary>
    [System.Serializable]
    public class AttachPoint
    {
        public AttachLocation location;
        public Transform joint;
    }

    [System.Serializable]
    public struct EmotionString
    {
        public Emotion emotion;
        public string value;

        public EmotionString(Emotion emotion, string value)
        {
            this.emotion = emotion;
            this.value = value;
        }
    }

    [System.Serializable]
    public struct TypeVariantInt
    {
        public Item.Type type;
        public string variant;
        public int value;

        /// <summary>
        /// Variant defaults to the empty string here, but default(TypeVariantInt) has a null
        /// variant instead.
        /// </summary>
        public TypeVariantInt(int amount, Item.Type type, string variant = "")
        {
            value = amount;
            this.type = type;
            this.variant = variant;
        }

        /// <summary>
        /// Matches on type and variant only and ignores value, so (5, type A, "x") equals (2, type
        /// A, "x"). The string test is ordinal, and a null variant from a default struct does not
        /// match the "" that the constructor supplies by default.
        /// </summary>
        public bool CompareType(TypeVariantInt compareTo)
        {
            return (variant == compareTo.variant && type == compareTo.type);
        }
    }

    [System.Serializable]
    public struct TypeListInt
    {
        public List<Item.Type> types;
        public int value;

        /// <summary>
        /// Stores the caller's list itself, so later changes to that list show through this record.
        /// </summary>
        public TypeListInt(int amount, List<Item.Type> types)
        {
            value = amount;
            this.types = types;
        }
    }

    [System.Serializable]
    public struct TypeVariant
    {
        public Item.Type type;
        public string variant;

        public TypeVariant(Item.Type type, string variant = "")
        {
            this.type = type;
            this.variant = variant;
        }
    }


    /// <summary>
    /// Has no members of its own; code receiving an ActionIcon must test for a subclass to reach
    /// the sprite or the key name.
    /// </summary>
    public class ActionIcon { }

    public class ActionIconSprite : ActionIcon
    {
        public Sprite sprite;

        public ActionIconSprite(Sprite sprite)
        {
            this.sprite = sprite;
        }
    }

    public class ActionIconKeyName : ActionIcon
    {
        public string keyName;

        public ActionIconKeyName(string key)
        {
            keyName = key;
        }
    }

    public static class FloatExtensions
    {
        public static float Remap(this float value, float from1, float from2, float to1, float to2)
        {
            return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
        }
    }
}
