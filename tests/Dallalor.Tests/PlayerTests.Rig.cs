using System;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Example;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.World;
using Dallalor.UICore;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Avatar = Dallalor.Player.Avatar;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
    /// <summary>The town with the player in it, as the example's builders make them.</summary>
    internal sealed class PlayerTown
    {
        /// <summary>
        /// The loaded game's assets. The properties below are shortcuts into them.
        /// </summary>
        public readonly GameAssets a;
        public readonly Avatar avatar;
        public readonly Rewired.Player input;
        public readonly InputReceiver receiver;
        public Inventory inventory => a.playerInventory;
        public InventoriesList inventories => a.inventoriesList;
        public GameObject cash => a.cash;
        public CollectionSave collection => a.collectionSave;

        /// <summary>
        /// Boots as the game does: Boot, then MainMenu within 10 frames, then the town. The town
        /// counts as ready once the GameManager reports its level loaded and no loading screen is
        /// left, within 1200 frames.
        /// </summary>
        public PlayerTown()
        {
            a = Scenes.Register();
            SceneManager.LoadScene("Boot");
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10);
            SceneManager.LoadScene(Scenes.Town);
            Host.RunUntil(() => Object.FindObjectOfType<GameManager>()?.levelLoaded == true && !Object.FindObjectOfType<UI_LoadingScreen>(), 1200);
            avatar = Avatar.player0;
            input = avatar.rewiredPlayer;
            receiver = avatar.GetComponent<InputReceiver>();
            // These tutorials are marked done so their popups stay out of the tests. A test that
            // wants one sets its flag back to false.
            foreach (string tutorial in new[] { "collectionbook", "popupmenu", "requestlist" }) a.instanceSettings.Set("tutorial_" + tutorial + "_complete", "true");
            Host.Frame();
        }

        /// <summary>An item definition (a prefab with its ItemBase) known to the content lookup under its guid.</summary>
        public GameObject Item<T>(string guid, params object[] fieldsAndValues) where T : ItemBase
        {
            GameObject go = Host.CreatePrefab(guid);
            T item = go.AddComponent<T>();
            item.SetGuid(guid);
            item.thumbnail = new Texture2D(1, 1);
            // Fill leaves child objects alone here, and the given field pairs are applied after
            // it.
            Set(Fill(item, children: false), fieldsAndValues);
            a.contentLookup.Add(guid, go);
            Scenes.Set(a.contentLookup, "_lookup", null);
            return go;
        }

        /// <summary>A tool: an item whose prefab carries its equipment, naming its kind's use, fail and fill states in the player's controller.</summary>
        public T Tool<T>(string guid, EquipmentType type, int level = 1) where T : Dallalor.Equipment.EquipmentBase
        {
            GameObject go = Item<ItemBase>(guid);
            T tool = Fill(go.AddComponent<T>());
            string use = Scenes.ToolStates[typeof(T)];
            // The fail state is the use state's name plus "Fail", e.g. "X" gives "XFail". A
            // watering can also gets "XFill".
            Set(tool, "stateName", use, "failStateName", use + "Fail");
            if (tool is Dallalor.Gardening.WateringCan) Set(tool, "fillAnimation", use + "Fill");
            tool.equipmentType = type;
            tool.level = level;
            return tool;
        }

        /// <summary>A pickup prefab carrying an item, as the world's drops are.</summary>
        public static GameObject PickupPrefab(GameObject item, int amount = 1) => Scenes.PickupPrefab(item.name + "Pickup", item, amount);

        /// <summary>Walks the avatar over each pickup in turn (leaving between them) until it is picked up.</summary>
        public void Collect(IEnumerable<AutoPickup> pickups)
        {
            var list = new List<AutoPickup>(pickups);
            // Each pickup is visited twice, so one missed on the first pass gets another try. Ones
            // already collected are destroyed and skipped by !p.
            foreach (AutoPickup p in list.Concat(list))
            {
                if (!p) continue;
                // A spot well away from the pickups, so each visit enters the pickup's trigger
                // afresh.
                avatar.transform.position = new Vector3(50, 0, 50);
                Host.RunUntil(() => false, 2); // two frames always hold a physics step, so the trigger is left
                avatar.transform.position = p.transform.position;
                // Waits up to 120 frames for the pickup to be destroyed, which is what collecting
                // it does.
                Host.RunUntil(() => !p, 120);
            }
        }

        /// <summary>The item buttons of the item selectors (shops, catalogues).</summary>
        public static GameObject ItemButtonPrefab()
        {
            GameObject button = Host.CreatePrefab("ItemButton");
            button.AddComponent<RectTransform>();
            Fill(button.AddComponent<UI_Item>());
            Child(button.transform, "UnlockedTick");
            return button;
        }

        /// <summary>A thing in the world on a physics layer, with a box collider around its position.</summary>
        public static GameObject Thing(string name, string layer, Vector3 position)
        {
            // The layer name must exist in the project, because NameToLayer gives -1 for an
            // unknown one.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            return go;
        }

        public static UnityEvent Event(UnityAction call)
        {
            var e = new UnityEvent();
            e.AddListener(call);
            return e;
        }

        /// <summary>Sets fields (pairs of name and value) as the scene or asset file gives them.</summary>
        public static T Set<T>(T target, params object[] fieldsAndValues)
        {
            // Values come in name/value pairs. An odd count makes fieldsAndValues[i + 1] go out of
            // range.
            for (int i = 0; i < fieldsAndValues.Length; i += 2) Scenes.Set(target, (string)fieldsAndValues[i], fieldsAndValues[i + 1]);
            return target;
        }

        public static T Fill<T>(T target, int depth = 0, bool children = true) where T : class => Scenes.Fill(target, depth, children);

        public static Sprite Blank() => Scenes.Blank();

        public static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            // Keeps the child's local position at zero, so it sits on its parent.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Holds a button down for one frame, then releases it.</summary>
        public void Press(string action)
        {
            input.SetButton(action, true);
            Host.Frame();
            input.SetButton(action, false);
            Host.Frame();
        }
    }
}
