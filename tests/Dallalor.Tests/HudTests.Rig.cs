using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
    /// <summary>The town with the player (PlayerTown, on the example's builders) and loc strings for the HUD.</summary>
    internal sealed class HudTown
    {
        public const string Strings = "LANGUAGE PACK,English,French\n"
            + "apple,Apple,Pomme\napple_description,A red apple,Une pomme rouge\nhoe,Hoe,Houe\n"
            + "bp_chair,Chair plan,Plan de chaise\n"
            + "wood,Wood,Bois\ninfant_tulip,Young tulip,Jeune tulipe\n"
            + "hud_tip,A tip,Un conseil\nhud_title,Title,Titre\n";

        public readonly PlayerTown t;
        public readonly GameHUD hud;
        public readonly EquipmentHUD equipment;
        public readonly ActionIconLookup icons;
        readonly Transform root;

        public HudTown()
        {
            Host.AddResource("LanguagePacks/Item", new TextAsset(Strings));
            Loc.LoadLanguages();
            t = new PlayerTown();
            hud = t.avatar.hud;
            equipment = hud.equipmentHud;
            icons = t.a.actionIconLookup;
            root = hud.transform;
        }

        /// <summary>A live HUD part: the component on a new child with a RectTransform, fields as given, the rest filled, then woken.</summary>
        public static T Part<T>(Transform parent, string name, params object[] fieldsAndValues) where T : Component
        {
            GameObject go = PlayerTown.Child(parent, name);
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            T c = Dress(go.AddComponent<T>(), fieldsAndValues);
            go.SetActive(true);
            return c;
        }

        /// <summary>A UI prefab: the component on a template object with a RectTransform, fields as given, the rest filled.</summary>
        public static GameObject Template<T>(string name, params object[] fieldsAndValues) where T : Component
        {
            GameObject go = Host.CreatePrefab(name);
            go.AddComponent<RectTransform>();
            Dress(go.AddComponent<T>(), fieldsAndValues);
            return go;
        }

        static T Dress<T>(T c, object[] fieldsAndValues) where T : Component => PlayerTown.Fill(PlayerTown.Set(c, fieldsAndValues));

        public UI_ActionIcon Icon(string name, string action = "")
        {
            GameObject label = PlayerTown.Child(root, name + "Text");
            label.AddComponent<RectTransform>();
            label.AddComponent<TextMeshProUGUI>();
            return Part<UI_ActionIcon>(root, name, "_iconLookup", icons, "textToShift", label.GetComponent<RectTransform>(), "actionID", action);
        }

        public static TextMeshProUGUI Text(Component c, string field) => (TextMeshProUGUI)DialogTown.Get(c, field);

        public static GameObject Obj(Component c, string field) => (GameObject)DialogTown.Get(c, field);
    }
}
