/*
 * Builds a Unity test rig for the designer: `Prefab` assembles GameObjects in code, sets private
 * fields by reflection and gives empty serialized references placeholder objects. `MakerWorld`
 * creates a wood resource, plank and post pieces, a red paint and a table blueprint, then boots
 * into the town scene and instantiates a designer table whose maker prefab is wired by hand. Its
 * public methods drive the designer the way the player would, through input, frames from `Host`
 * and direct calls. They are meant to be called in play order: `StartDesign` first, then `Drop`,
 * `Handle`, `Click` and `Save`. All console output is captured in `log`, and `Errors` filters it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Avatar = Dallalor.Player.Avatar;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
	/// <summary>Prefabs made in code: fields set as the asset file gives them; the references a prefab would carry filled with plain parts.</summary>
	static class Prefab
	{
		/// <summary>
		/// `DeclaredOnly` makes `GetField` look only at the one type it is called on, so `Field`
		/// and `Fill` walk the base types themselves. With only `Instance` given, static fields are
		/// never returned.
		/// </summary>
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		public static GameObject Make(string name, params Type[] components)
		{
			GameObject go = Host.CreatePrefab(name);
			foreach (Type t in components) go.AddComponent(t);
			return go;
		}

		public static GameObject Child(GameObject parent, string name, params Type[] components)
		{
			GameObject go = Make(name, components);
			// Passing false for worldPositionStays keeps the child's local position, rotation and
			// scale, so it sits at the parent's origin.
			go.transform.SetParent(parent.transform, false);
			return go;
		}

		/// <summary>
		/// Searches the runtime type first and then each base type, so a field declared lower in
		/// the hierarchy hides a base field with the same name. A misspelled or renamed field
		/// throws `MissingFieldException` at once rather than leaving a reference unset.
		/// </summary>
		static FieldInfo Field(Type type, string name)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, All);
				if (f != null) return f;
			}
			throw new MissingFieldException(type.Name, name);
		}

		/// <summary>
		/// Looks the field up on the target's runtime type, not on `T`. It returns the target so
		/// that calls can nest, as `statIncrementOnCopy` does with a `StringValue` made and set in
		/// one expression. A value of the wrong type makes reflection's `SetValue` throw
		/// `ArgumentException`.
		/// </summary>
		public static T Set<T>(T target, string field, object value)
		{
			Field(target.GetType(), field).SetValue(target, value);
			return target;
		}

		/// <summary>
		/// Returns the raw field value, so each caller casts it to the type it expects.
		/// </summary>
		public static object Get(object target, string field) => Field(target.GetType(), field).GetValue(target);

		/// <summary>Gives every serialized reference still empty a plain object of its type, as a filled-in prefab would hold.</summary>
		public static T Fill<T>(T target, bool parts = false) where T : Object
		{
			// Walks up from the runtime type and stops at the first base type from
			// `UnityEngine.Object`'s own assembly. This way only fields declared in game or test
			// types are touched, never the engine's own.
			for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(All))
				{
					// Keeps only fields that Unity would serialize: public or marked
					// `SerializeField`, not readonly and not `NonSerialized`.
					if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
					object v = f.GetValue(target);
					// A value already present is kept, unless it is a `UnityEngine.Object` that
					// tests false (destroyed or missing); such a value is refilled. Value types
					// box to non-null, so ints, enums and structs are never changed.
					if (v != null && !(v is Object o && !o)) continue;
					// A `UnityEngine.Object` field marked `HideInInspector` is left empty. A
					// hidden field of a non-Object type, such as a list, still gets a value.
					object made = f.IsDefined(typeof(HideInInspector)) && typeof(Object).IsAssignableFrom(f.FieldType) ? null : Make(f.FieldType, f.Name, target, parts);
					// When `Make` returns null the field keeps whatever it had.
					if (made != null) f.SetValue(target, made);
				}
			return target;
		}

		/// <summary>
		/// The checks run in order. A string becomes `""`, an array becomes zero-length, a
		/// `List&lt;&gt;` and any concrete `UnityEvent` type become new empty instances, and a
		/// plain non-Object class from UnityEngine, UnityEngine.UI or TextMeshPro gets its
		/// parameterless constructor. Anything else needs a `Component` owner to parent a new child
		/// to.
		/// </summary>
		static object Make(Type type, string name, Object owner, bool parts)
		{
			if (type == typeof(string)) return "";
			if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
			if (typeof(UnityEventBase).IsAssignableFrom(type) && !type.IsAbstract) return Activator.CreateInstance(type);
			// Marks types from the engine core, UI or TextMeshPro assemblies; only these get
			// objects when parts is false.
			bool engine = type.Assembly == typeof(Object).Assembly || type.Assembly == typeof(UnityEngine.UI.Image).Assembly || type.Assembly == typeof(TMPro.TMP_Text).Assembly;
			if (engine && type.IsClass && !typeof(Object).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(type);
			// Owners that are not components, such as ScriptableObjects, get nothing beyond the
			// plain values above. So do abstract types, and game types when parts is false.
			// Example: with parts false, an `Image` field gets a child, while a `MakerUI` field
			// stays empty.
			if (!(owner is Component host) || type.IsAbstract || !engine && !parts) return null;
			// A `GameObject` or `Transform` field gets a new child named after the field, holding
			// only a `RectTransform`.
			if (type == typeof(GameObject)) return Child(host.gameObject, name, typeof(RectTransform));
			if (type == typeof(Transform)) return Child(host.gameObject, name, typeof(RectTransform)).transform;
			// Non-component Objects such as materials, meshes or ScriptableObjects are not made
			// here and return null.
			if (!typeof(Component).IsAssignableFrom(type)) return null;
			Component c = Child(host.gameObject, name, typeof(RectTransform), type).GetComponent(type);
			// A game component made because parts is true is filled in turn, but with parts false,
			// so nested game components get only engine parts and the recursion stops one level
			// down.
			return engine ? c : Fill(c);
		}
	}

	/// <summary>The designer's world: settings, content, the player and the designer table, with one resource, two pieces, a paint and a blueprint.</summary>
	sealed class MakerWorld
	{
		/// <summary>
		/// Receives every `Console` write from the constructor on. `MakeScene` clears it at its
		/// end, so `Errors` reports only what happens after setup.
		/// </summary>
		public readonly StringWriter log = new StringWriter();
		public readonly Example.GameAssets assets = Example.Scenes.Register();
		public SettingsList settings;
		public ContentManager content;
		public Avatar avatar;
		public Inventory inventory;
		public MakerChooser chooser;
		public GameObject wood, plank, post, paint, blueprint;
		public BlueprintRuleSize sizeRule;
		public BlueprintRulePiece pieceRule;

		/// <summary>
		/// The folder where the player's designs are stored, read from the live content manager.
		/// </summary>
		public string designs => ContentManager.manager.playerContentPath;
		/// <summary>
		/// Read through reflection on every access, so it always returns the chooser's current
		/// maker. `Save` copies it into a local so it can wait for that object to be destroyed.
		/// </summary>
		public Maker.Maker maker => (Maker.Maker)Prefab.Get(chooser, "maker");

		/// <summary>
		/// With the default progress of "5", the designer is unlocked and the first bridge is
		/// marked as crafted. Passing null sets no unlock progress at all.
		/// </summary>
		public MakerWorld(string progress = "5")
		{
			// The console is redirected before anything else runs, so output from booting is
			// captured too.
			Console.SetOut(log);
			Screen.SetResolution(320, 180, false);
			settings = assets.instanceSettings;
			// The version-info asset registered here sets latest_version to this build's own
			// version number.
			LootLocker.LootLockerServer.AddAsset("7442", "version info", new Dictionary<string, string> { { "latest_version", assets.buildInfo.versionNumber } }, null);

			// Content must exist before `MakeScene`, which adds it to the content lookup and the
			// blueprint list and builds the chooser around the blueprint.
			MakeContent();
			MakeScene(progress);
		}

		/// <summary>
		/// Gives a new GameObject named after the guid the single item component type. The cast
		/// throws if that type does not derive from `ItemBase`. Because the name equals the guid,
		/// `Design` can use each piece's name as its ingredient guid.
		/// </summary>
		static GameObject Item(string guid, Type type, Item.Type kind)
		{
			GameObject go = Prefab.Make(guid, type);
			ItemBase item = (ItemBase)go.GetComponent(type);
			item.SetGuid(guid);
			item.type = kind;
			item.inventoryStackable = true;
			return go;
		}

		void MakeContent()
		{
			// Wood is made first because each piece's cost refers to it.
			wood = Item("resource_wood", typeof(ItemBase), Core.DataObjects.Item.Type.Resource);
			wood.GetComponent<ItemBase>().resourceType = Core.DataObjects.Item.ResourceType.Wood;

			plank = MakePiece("piece_plank", new Vector3(1f, 0.1f, 0.3f));
			post = MakePiece("piece_post", new Vector3(0.1f, 1f, 0.1f));

			paint = Item("paint_red", typeof(Pattern), Core.DataObjects.Item.Type.Paint);
			Pattern p = paint.GetComponent<Pattern>();
			p.area = PatternType.Object;
			p.patternMaterial = new Material(Shader.Find("Standard")) { name = "paint_red_mat" };

			blueprint = Item("bp_table", typeof(ItemBase), Core.DataObjects.Item.Type.Furniture);
			blueprint.AddComponent<MakerBlueprint>();
			MakerBlueprint bp = blueprint.GetComponent<MakerBlueprint>();
			bp.id = "bp_table";
			sizeRule = ScriptableObject.CreateInstance<BlueprintRuleSize>();
			sizeRule.scaleLimits = new Vector3(2f, 2f, 2f);
			pieceRule = ScriptableObject.CreateInstance<BlueprintRulePiece>();
			pieceRule.piece = plank;
			// `amount` is not public, so it is set by reflection; the rule asks for one plank.
			Prefab.Set(pieceRule, "amount", 1);
			bp.rules = new List<BlueprintRule> { sizeRule, pieceRule };
			bp.settingsChangesOnSave = new List<SettingChange>();
			// Runs with parts false, so only engine references and plain values on the blueprint
			// are filled.
			Prefab.Fill(bp);
		}

		GameObject MakePiece(string guid, Vector3 size)
		{
			GameObject go = Item(guid, typeof(ItemMakerPiece), Core.DataObjects.Item.Type.Resource);
			ItemMakerPiece piece = go.GetComponent<ItemMakerPiece>();
			// Each piece costs one wood.
			piece.costs = new List<ObjectAmount> { new ObjectAmount(wood, 1) };
			piece.hideCostsInMaker = false;
			piece.patternType = PatternType.Object;
			piece.material = new Material(Shader.Find("Standard")) { name = "wood_mat" };
			// The mesh lives on a separate, unparented GameObject that the piece only refers to.
			GameObject mesh = Prefab.Make(guid + "_mesh", typeof(MeshFilter), typeof(MeshRenderer));
			mesh.GetComponent<MeshFilter>().sharedMesh = Box(size);
			piece.mesh = mesh;
			return go;
		}

		static Mesh Box(Vector3 size)
		{
			// Corner i takes x from bit 0, y from bit 1 and z from bit 2. x and z are centred on
			// the origin, while y runs from 0 up to the full height, so the box stands on its
			// origin. For the plank (1, 0.1, 0.3), corner 3 is (0.5, 0.1, -0.15) and corner 6 is
			// (-0.5, 0, 0.15).
			Vector3 h = size * 0.5f;
			var v = new List<Vector3>();
			for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? 0f : size.y, (i & 4) == 0 ? -h.z : h.z));
			var mesh = new Mesh();
			mesh.vertices = v.ToArray();
			// Each normal is the corner's direction from the origin, not a face normal. Bottom
			// corners therefore get horizontal normals, since their y is 0.
			mesh.normals = v.ConvertAll(x => x.normalized).ToArray();
			mesh.uv = v.ConvertAll(x => new Vector2(x.x, x.z)).ToArray();
			// There are 36 indices, two triangles for each of the six faces.
			mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
			// For the plank this gives bounds centred at (0, 0.05, 0) with size (1, 0.1, 0.3).
			mesh.RecalculateBounds();
			return mesh;
		}

		void MakeScene(string progress)
		{
			// The items are keyed by their names, which are their guids. The blueprint goes into
			// the content manager prefab's list before any scene loads.
			foreach (GameObject go in new[] { wood, plank, post, paint }) assets.contentLookup.Add(go.name, go);
			((ItemList)Prefab.Get(assets.contentManagerPrefab.GetComponent<ContentManager>(), "blueprints")).items.Add(blueprint);

			SceneManager.LoadScene("Boot");
			// Waits for Boot to hand over to the main menu, with a limit of 10; the town gets a
			// limit of 1200, until the level reports loaded and no loading screen remains.
			Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10);
			SceneManager.LoadScene(Example.Scenes.Town);
			Host.RunUntil(() => Object.FindObjectOfType<GameManager>()?.levelLoaded == true && !Object.FindObjectOfType<UI_LoadingScreen>(), 1200);
			// Settings are written only after the town has loaded, and each batch of `Set` calls
			// is followed by `ProcessQueue`, as in `Seen`.
			Globals.username = "Tester";
			if (progress != null) settings.Set("making_unlock_progress", progress);
			if (progress == "5") settings.Set("crafted_first_bridge", "true");
			settings.ProcessQueue();
			// These are read only after loading, because they come from the scene that was just
			// loaded.
			content = ContentManager.manager;
			inventory = assets.playerInventory;
			avatar = Avatar.player0;

			// The listener is added to the instantiated chooser rather than the prefab, because a
			// runtime listener is not copied by `Instantiate`.
			chooser = Scene(MakeChooser()).GetComponent<MakerChooser>();
			OnInteract(chooser.gameObject, chooser.InteractStart);
			Host.Frame();
			// Clearing the log after one frame discards boot output, so `Errors` sees only the
			// test's own actions.
			log.GetStringBuilder().Clear();
		}

		/// <summary>
		/// The prefab is filled first, so the clone carries the placeholders too.
		/// </summary>
		static GameObject Scene(GameObject prefab) => Object.Instantiate(Fill(prefab));

		GameObject MakeChooser()
		{
			// The table's fields are set by name, one by one. Whatever remains empty gets
			// placeholders later in `Scene`.
			GameObject table = Prefab.Make("DesignerTable", typeof(InputReceiver), typeof(MakerChooser));
			MakerChooser c = table.GetComponent<MakerChooser>();
			Prefab.Set(c, "instanceSettings", settings);
			Prefab.Set(c, "makerPrefab", MakeMaker());
			var selector = Prefab.Child(table, "BlueprintSelector", typeof(InputReceiver), typeof(BlueprintSelector));
			var blueprints = ScriptableObject.CreateInstance<ItemList>();
			blueprints.items = new List<GameObject> { blueprint };
			// This selector gets its own one-item list holding just the table blueprint.
			Prefab.Set(selector.GetComponent<BlueprintSelector>(), "blueprints", blueprints);
			Prefab.Set(selector.GetComponent<BlueprintSelector>(), "ui", Selector<UI_ItemSelector>(selector, "UI"));
			Prefab.Set(c, "blueprintSelector", selector.GetComponent<BlueprintSelector>());
			// Each of the six buttons is a child carrying a `Button` and an `EventTrigger`.
			foreach (string button in new[] { "fromNewButton", "fromBackpackButton", "chooseExistingButton", "copyButton", "editButton", "customizeButton" })
				Prefab.Set(c, button, Prefab.Child(table, button, typeof(UnityEngine.UI.Button), typeof(UnityEngine.EventSystems.EventTrigger)));
			Prefab.Set(c, "newOrEditPopup", Prefab.Child(table, "newOrEditPopup", typeof(UICore.AppearAnimation)));
			GameObject filler = Prefab.Child(table, "Resources", typeof(RectTransform), typeof(ItemAreaFillerResources));
			Prefab.Set(filler.GetComponent<ItemAreaFillerResources>(), "uiPrefab", ItemButton(typeof(UI_CraftingStat), typeof(UnityEngine.UI.Image)));
			Prefab.Set(c, "resourceFiller", filler.GetComponent<ItemAreaFillerResources>());
			Prefab.Set(c, "blueprintInfo", Prefab.Fill(Prefab.Child(table, "BlueprintInfo", typeof(RectTransform), typeof(UI_Item)).GetComponent<UI_Item>()));
			GameObject existing = Prefab.Child(table, "Existing", typeof(RectTransform), typeof(ExistingDesignSelector));
			Prefab.Set(existing.GetComponent<ExistingDesignSelector>(), "itemUIPrefab", ItemButton(typeof(UI_ItemExistingCreation)));
			Prefab.Set(c, "_existingDesignSelector", existing.GetComponent<ExistingDesignSelector>());
			Prefab.Set(c, "statIncrementOnCopy", Prefab.Set(ScriptableObject.CreateInstance<StringValue>(), "value", "copies_made"));
			Prefab.Set(c, "introQuest", ScriptableObject.CreateInstance<Quests.Quest>());
			Prefab.Set(c, "makeNewTutorial", Seen("design_make_new"));
			Prefab.Set(c, "bridgeQuestStage", 2);
			Prefab.Set(c, "bridgeDesign", Prefab.Set(ScriptableObject.CreateInstance<StringValue>(), "value", "bridge_design"));
			Prefab.Set(c, "itemThumb", Prefab.Child(table, "Thumb", typeof(RectTransform), typeof(UnityEngine.UI.RawImage), typeof(UICore.AppearAnimation)).GetComponent<UnityEngine.UI.RawImage>());
			return table;
		}

		/// <summary>A tutorial step the player has already been through.</summary>
		TutorialStep Seen(string id)
		{
			// Writes the setting "tutorial_<id>_complete" as true, so "design_make_new" writes
			// "tutorial_design_make_new_complete". The step is a ScriptableObject, so `Fill` only
			// gives it strings, arrays, lists, events and plain engine objects.
			var step = ScriptableObject.CreateInstance<TutorialStep>();
			step.tutorialID = id;
			settings.Set("tutorial_" + id + "_complete", "true");
			settings.ProcessQueue();
			return Prefab.Fill(step);
		}

		static GameObject ItemButton(params Type[] types)
		{
			// Adding `RectTransform` first turns the object into a UI element before the listed
			// types are added. Then every game component on it is filled.
			GameObject button = Prefab.Make("ItemButton", typeof(RectTransform));
			foreach (Type t in types) button.AddComponent(t);
			return Fill(button);
		}

		static T Selector<T>(GameObject parent, string name) where T : UI_ItemSelector
		{
			T ui = Prefab.Child(parent, name, typeof(RectTransform), typeof(T)).GetComponent<T>();
			Prefab.Set(ui, "itemUIPrefab", ItemButton(typeof(UI_Item)));
			// Has the selector list blueprints as well as other items.
			ui.showBlueprints = true;
			return ui;
		}

		void MakePieceSelector(Maker.Maker m, GameObject root)
		{
			GameObject go = Prefab.Child(root, "Pieces", typeof(InputReceiver), typeof(UI_MakerPieceSelector), typeof(MakerPieceSelector));
			m.pieceSelector = go.GetComponent<MakerPieceSelector>();
			Buttons(go, ("confirm", m.pieceSelector.ConfirmPressed), ("cancel", m.pieceSelector.CancelPressed));
			UI_MakerPieceSelector ui = go.GetComponent<UI_MakerPieceSelector>();
			// The one piece pack is unlocked from the start and offers the plank and the post, so
			// both can be picked without unlocking.
			GameObject pack = Prefab.Make("pack_basic", typeof(ItemBase), typeof(ItemUnlockPack));
			pack.GetComponent<ItemUnlockPack>().pieces = new List<GameObject> { plank, post };
			pack.GetComponent<ItemUnlockPack>().unlockedFromStart = true;
			var packs = ScriptableObject.CreateInstance<ItemList>();
			packs.items = new List<GameObject> { pack };
			Prefab.Set(m.pieceSelector, "piecePacks", packs);
			Prefab.Set(m.pieceSelector, "makerUI", m.makerUI);
			Prefab.Set(ui, "makerUI", m.makerUI);
			GameObject packUI = Prefab.Make("PackUI", typeof(RectTransform), typeof(UI_MakerPieceSelectorPack));
			Prefab.Set(packUI.GetComponent<UI_MakerPieceSelectorPack>(), "itemUIPrefab", ItemButton(typeof(UI_ItemMakerPiece)));
			Prefab.Set(ui, "piecePackUIPrefab", packUI);
			Prefab.Set(ui, "tabPrefab", ItemButton(typeof(UI_MakerPiecesFilterButton)));
			// The panels, tabs, audio events, titles and both colour lists all have three entries
			// and match by index: 0 for pieces, 1 for paints, 2 for fabrics.
			var panels = new List<GameObject>();
			foreach (string panel in new[] { "piecesPanel", "paintsPanel", "fabricsPanel" })
			{
				GameObject p = Prefab.Child(go, panel, typeof(RectTransform));
				Prefab.Set(ui, panel, p);
				panels.Add(p);
			}
			Prefab.Set(ui, "panels", panels);
			var tabs = new List<UI_MakerPiecesFilterButton>();
			for (int i = 0; i < 3; i++) tabs.Add(Prefab.Fill(Prefab.Child(go, "Section" + i, typeof(RectTransform), typeof(UI_MakerPiecesFilterButton)).GetComponent<UI_MakerPiecesFilterButton>()));
			Prefab.Set(ui, "sectionButtons", tabs);
			Prefab.Set(ui, "panelAudioEvents", new List<string> { "", "", "" });
			Prefab.Set(ui, "modeTitles", new List<string> { "maker_pieces", "maker_paints", "maker_fabrics" });
			Prefab.Set(ui, "panelColors", new List<Color> { Color.white, Color.white, Color.white });
			Prefab.Set(ui, "panelGradientColors", new List<Color> { Color.white, Color.white, Color.white });
			// Each of the three selectors is a `UI_ItemSelector` child that also shows blueprints.
			foreach (string selector in new[] { "paintSelectorUI", "fabricSelectorUI", "backpackSelectorUI" })
				Prefab.Set(m.pieceSelector, selector, Selector<UI_ItemSelector>(go, selector));
			// The two remover items are standalone `Pattern` prefabs, not added to the content
			// lookup.
			Prefab.Set(m.pieceSelector, "paintRemover", Item("paint_remover", typeof(Pattern), Core.DataObjects.Item.Type.Paint));
			Prefab.Set(m.pieceSelector, "patternRemover", Item("pattern_remover", typeof(Pattern), Core.DataObjects.Item.Type.Pattern));
			ui.scrollRect = Prefab.Child(go, "Scroll", typeof(RectTransform), typeof(UnityEngine.UI.ScrollRect)).GetComponent<UnityEngine.UI.ScrollRect>();
		}

		GameObject MakeMaker()
		{
			// `InputReceiver` is added before `Maker`, and `Buttons` maps cancel and confirm on it
			// to the maker's handlers.
			GameObject root = Prefab.Make("Maker", typeof(InputReceiver), typeof(Maker.Maker), typeof(MakerPicker));
			Maker.Maker m = root.GetComponent<Maker.Maker>();
			Buttons(root, ("cancel", m.CancelPressed), ("confirm", m.ConfirmPressed));
			m.instanceSettings = settings;
			m.brokenChairQuest = ScriptableObject.CreateInstance<Quests.Quest>();
			m.spruceUpQuest = ScriptableObject.CreateInstance<Quests.Quest>();
			m.reworkQuest = ScriptableObject.CreateInstance<Quests.Quest>();
			m.makeNewQuest = ScriptableObject.CreateInstance<Quests.Quest>();
			m.paintItemQuest = ScriptableObject.CreateInstance<Quests.Quest>();
			GameObject cam = Prefab.Child(root, "CameraRig", typeof(CreatorCameraController));
			GameObject eye = Prefab.Child(cam, "Camera", typeof(Camera), typeof(MakerPickerScreenEffect), typeof(HighlightPostEffect));
			// The camera rig refers to the camera object and to its highlight effect on that same
			// object.
			cam.GetComponent<CreatorCameraController>().cam = eye;
			cam.GetComponent<CreatorCameraController>().highlightPostEffect = eye.GetComponent<HighlightPostEffect>();
			// The screen effect and the picker refer to each other, both set by reflection.
			Prefab.Set(eye.GetComponent<MakerPickerScreenEffect>(), "maker", m);
			Prefab.Set(eye.GetComponent<MakerPickerScreenEffect>(), "picker", root.GetComponent<MakerPicker>());
			Prefab.Set(root.GetComponent<MakerPicker>(), "screenEffect", eye.GetComponent<MakerPickerScreenEffect>());
			m.controls = Prefab.Child(root, "Controls", typeof(MakerControls)).GetComponent<MakerControls>();
			m.transformWidget = Prefab.Child(root, "Widget", typeof(MakerTransformWidget)).GetComponent<MakerTransformWidget>();
			Prefab.Set(m.transformWidget, "modeSwitcher", Prefab.Child(m.transformWidget.gameObject, "Modes", typeof(MakerUIElement)));
			var widgets = new List<MakerTransformWidget.TransformObject>();
			// One widget per mode, each with a 0.3-unit box handle on the MakerWidget layer. Scale
			// works on all axes, Rotate on Y and Translate on X.
			foreach (TransformType t in new[] { TransformType.Translate, TransformType.Rotate, TransformType.Scale })
			{
				GameObject widget = Prefab.Child(m.transformWidget.gameObject, t.ToString());
				GameObject handle = Prefab.Child(widget, "Handle", typeof(BoxCollider), typeof(MakerWidget));
				handle.layer = LayerMask.NameToLayer("MakerWidget");
				handle.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
				MakerWidget w = handle.GetComponent<MakerWidget>();
				w.type = t;
				w.axis = t == TransformType.Scale ? InteractAxis.All : t == TransformType.Rotate ? InteractAxis.Y : InteractAxis.X;
				Prefab.Set(w, "visualParent", widget);
				Prefab.Set(w, "myMesh", handle);
				widgets.Add(new MakerTransformWidget.TransformObject { mode = t, widget = widget });
			}
			Prefab.Set(m.transformWidget, "widgets", widgets);
			// Sets `transformDistanceMultiplier` on the widget to 20.
			Prefab.Set(m.transformWidget, "transformDistanceMultiplier", 20f);
			m.makerUI = Prefab.Child(root, "UI", typeof(MakerUI)).GetComponent<MakerUI>();
			m.makerUI.maker = m;
			Prefab.Set(m.makerUI, "audioEvents", Prefab.Fill(ScriptableObject.CreateInstance<AudioEventLookup>()));
			Prefab.Set(m.makerUI, "blueprintRuleUIPrefab", ItemButton(typeof(UI_BlueprintRule)));
			MakePieceSelector(m, root);
			m.thumbnailCapture = Prefab.Child(root, "Thumbnail", typeof(InputReceiver), typeof(MakerThumbnailCapture)).GetComponent<MakerThumbnailCapture>();
			Prefab.Set(m.thumbnailCapture, "firstUseTutorial", Seen("maker_thumbnail"));
			Prefab.Set(m.thumbnailCapture, "cameraTransform", Prefab.Child(m.thumbnailCapture.gameObject, "ThumbCamera", typeof(Camera)).transform);
			m.debugMesh = Prefab.Child(root, "Debug", typeof(MeshFilter)).GetComponent<MeshFilter>();
			GameObject bps = Prefab.Child(root, "BlueprintSelector", typeof(InputReceiver), typeof(BlueprintSelector));
			Prefab.Set(bps.GetComponent<BlueprintSelector>(), "ui", Selector<UI_ItemSelector>(bps, "UI"));
			Prefab.Set(m, "blueprintSelector", bps.GetComponent<BlueprintSelector>());
			// The loading screen and the save UI are standalone prefabs, filled here rather than
			// through root.
			Prefab.Set(m, "loadingScreenPrefab", Fill(Prefab.Make("Loading", typeof(UI_ScreenTransition))));
			GameObject save = Prefab.Make("SaveUI", typeof(InputReceiver), typeof(MakerSave));
			var image = Prefab.Child(save, "Image", typeof(UnityEngine.UI.RawImage)).GetComponent<UnityEngine.UI.RawImage>();
			// The save preview draws into a 512 by 512 ARGB32 render texture with a 24-bit depth
			// buffer.
			image.texture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
			Prefab.Set(save.GetComponent<MakerSave>(), "objectImage", image);
			Prefab.Set(m, "saveUIPrefab", Fill(save));
			// Only the town has a maker location, using the room built by `MakeLocation`.
			Prefab.Set(m, "makerLocations", new List<MakerLocation> { new MakerLocation { locationType = GameLocationData.LocationType.Town, locationPrefab = MakeLocation() } });
			m.makingLocation = Prefab.Child(root, "DefaultLocation", typeof(MakerLocationPrefab)).GetComponent<MakerLocationPrefab>();
			// `Fill` runs after every explicit `Set`, so only references still empty get
			// placeholders.
			Fill(root);
			// These two lines must follow `Fill`: `workArea` ends up null whatever `Fill` put
			// there, and the rules reminder starts hidden. The cast needs that field to hold a
			// `GameObject`.
			Prefab.Set(m.controls, "workArea", null);
			((GameObject)Prefab.Get(m, "rulesReminderPanel")).SetActive(false);
			return root;
		}

		GameObject MakeLocation()
		{
			// The size guide prefab holds a `Canvas` child with a "Marker1m" child below it.
			GameObject loc = Prefab.Make("MakerRoom", typeof(MakerLocationPrefab));
			GameObject guide = Prefab.Make("SizeGuide");
			Prefab.Child(Prefab.Child(guide, "Canvas", typeof(Canvas)), "Marker1m");
			Prefab.Set(loc.GetComponent<MakerLocationPrefab>(), "sizeGuidePrefab", guide);
			return Fill(loc);
		}

		static GameObject Fill(GameObject prefab)
		{
			// Passing true includes inactive objects. Only components from the game's assembly are
			// filled, with parts false.
			foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
				if (c.GetType().Assembly == typeof(ContentManager).Assembly) Prefab.Fill(c);
			// Each receiver's `linkedObject` is destroyed and cleared after filling, so any
			// placeholder that `Fill` gave it is removed too.
			foreach (InputReceiver r in prefab.GetComponentsInChildren<InputReceiver>(true))
			{
				Object.DestroyImmediate(r.linkedObject);
				r.linkedObject = null;
			}
			return prefab;
		}

		/// <summary>Opens the table and starts a design from the blueprint, as the New button and the blueprint list do.</summary>
		public Maker.Maker StartDesign()
		{
			// After `InteractWith`, the chooser's maker field must already hold a maker, or
			// `maker.gameObject` throws.
			avatar.InteractWith(chooser.gameObject);
			// The listener goes on the maker instance, since runtime listeners are not copied from
			// the prefab.
			OnInteract(maker.gameObject, maker.StartMaking);
			chooser.NewFromBlueprint();
			// Searches inactive children too, since the selector may be hidden.
			BlueprintSelector selector = chooser.GetComponentInChildren<BlueprintSelector>(true);
			selector.NewSelection(blueprint);
			selector.ConfirmPressed();
			Host.Frame();
			return maker;
		}

		/// <summary>Drags a piece from the pieces panel and drops it on the podium.</summary>
		public GameObject Drop(GameObject piece)
		{
			// Selects the piece, lets a frame pass, then confirms with the input button. The last
			// child of the creation is assumed to be the new piece.
			Maker.Maker m = maker;
			m.pieceSelector.Selected(piece);
			Host.Frame();
			Press("confirm");
			return m.creation.transform.GetChild(m.creation.transform.childCount - 1).gameObject;
		}

		/// <summary>Uses a handle of the selected piece's widget: the cursor is put on it, the button held while the mouse moves, then let go.</summary>
		public void Handle(TransformType mode, float right, float up, int frames = 10)
		{
			// Example: `Handle(TransformType.Translate, 1, 0)` places the cursor on the translate
			// handle, holds the left click and pushes the horizontal cursor axis right for 10
			// frames. It then zeroes the axes, releases the button and waits two frames.
			Maker.Maker m = maker;
			Rewired.Player input = avatar.rewiredPlayer;
			m.transformWidget.SetMode(mode);
			Host.Frame();
			// Without includeInactive this finds the first active `MakerWidget`, so the chosen
			// mode's handle must be the only active one.
			Transform handle = m.transformWidget.GetComponentInChildren<MakerWidget>().transform;
			// The cursor is put on the handle's screen position as seen by the maker's own camera.
			m.controls.cursorPosition = m.cameraController.cam.GetComponent<Camera>().WorldToScreenPoint(handle.position);
			Host.Frame();
			input.SetButton("maker click left", true);
			Host.Frame();
			input.SetAxis("maker cursor horizontal", right);
			input.SetAxis("maker cursor vertical", up);
			for (int i = 0; i < frames; i++) Host.Frame();
			input.SetAxis("maker cursor horizontal", 0f);
			input.SetAxis("maker cursor vertical", 0f);
			input.SetButton("maker click left", false);
			Host.Frame();
			Host.Frame();
		}

		/// <summary>Clicks a piece as the picker does when the cursor is over it.</summary>
		public void Click(GameObject piece)
		{
			// The second argument of `PieceClicked` is false.
			maker.PieceClicked(piece, false);
			Host.Frame();
		}

		/// <summary>Captures the thumbnail and confirms the save panel; runs until the designer has closed.</summary>
		public void Save()
		{
			// The maker is kept in a local, because the property reads through the chooser each
			// time. The first wait ends when this maker object is destroyed, with a limit of 300.
			// The second wait has a condition that is never true, so only its limit of 60 ends it.
			Maker.Maker m = maker;
			m.Save();
			m.thumbnailCapture.Confirm();
			Object.FindObjectOfType<MakerSave>().SaveClicked();
			Host.RunUntil(() => !m, 300);
			Host.RunUntil(() => false, 60);
		}

		/// <summary>What the open backpack does when the player picks an item in it: hands it over and closes.</summary>
		public void PickFromBackpack(GameObject item)
		{
			// Waits with a limit of 10 for the current interaction to be an `InventoryBrowser`,
			// then two more frames. The item is given straight to the avatar before the
			// interaction stops.
			Host.RunUntil(() => avatar.currentInteractObject && avatar.currentInteractObject.GetComponent<Backpack.InventoryBrowser>(), 10);
			Host.RunUntil(() => false, 2);
			GameObject backpack = avatar.currentInteractObject;
			avatar.ReceiveItem(new ObjectAmount(item, 1));
			avatar.StopInteraction(backpack);
			Host.RunUntil(() => false, 70);
		}

		/// <summary>
		/// The third argument of `inventory.Add` is false.
		/// </summary>
		public void Give(GameObject item, int amount) => inventory.Add(item, amount, false);

		/// <summary>A design file of the player's, as a save made earlier would hold, loaded as the game loads its designs.</summary>
		public GameObject Design(string name, params GameObject[] pieces)
		{
			// Builds one ingredient per piece, using the piece's name as its guid, placed at the
			// origin with zero rotation and unit scale. The creator matches the username set in
			// `MakeScene`. Passing a piece twice gives two ingredients.
			var design = new WUserCreatedObject();
			design.data.blueprint = "bp_table";
			design.data.customName = name;
			design.data.creator = "Tester";
			design.data.recipe = Array.ConvertAll(pieces, p => new WObjectIngredientData { guid = p.name, pos = new float3(Vector3.zero), rot = new float3(Vector3.zero), scale = new float3(Vector3.one) });
			design.SaveToFile();
			// Loads the file just saved, through its guid, and returns the second item of the
			// tuple.
			return content.customContentLookup.LoadCustomObject(design.guid, false).Item2;
		}

		/// <summary>What the prefab's receiver maps in the inspector: each action's button calls its handler.</summary>
		public static void Buttons(GameObject receiver, params (string action, UnityAction call)[] mappings)
		{
			// Uses `UnityEventTools` from the UnityEditor namespace to add persistent listeners,
			// which are serialized and so survive `Instantiate`. This suits prefabs; `OnInteract`
			// adds a runtime listener instead, which works only on the object it is called on. The
			// receiver's whole `functionMappings` list is replaced, and each mapping gets an empty
			// up event.
			var list = new List<InputReceiver.InputFunctionMapping>();
			foreach (var (action, call) in mappings)
			{
				var function = new UnityEvent();
				UnityEditor.Events.UnityEventTools.AddPersistentListener(function, call);
				list.Add(new InputReceiver.InputFunctionMapping { action = action, function = function, upFunction = new UnityEvent() });
			}
			Prefab.Set(receiver.GetComponent<InputReceiver>(), "functionMappings", list);
		}

		/// <summary>Presses a button for a frame and lets it go, through the player's Rewired input.</summary>
		public void Press(string action)
		{
			// The button is held for exactly one frame, then one more frame passes after release.
			avatar.rewiredPlayer.SetButton(action, true);
			Host.Frame();
			avatar.rewiredPlayer.SetButton(action, false);
			Host.Frame();
		}

		/// <summary>What the scene file wires in the inspector: the receiver's interact event calls the handler.</summary>
		public static void OnInteract(GameObject receiver, UnityAction handler) =>
			((UnityEvent)Prefab.Get(receiver.GetComponent<InputReceiver>(), "interactStartEvent")).AddListener(handler);

		public string Errors()
		{
			var found = new List<string>();
			// A line counts only when it starts with "Exception:" or "Error:". Splitting on '\n'
			// leaves any '\r' at line ends, and an empty string means nothing was found.
			foreach (string line in log.ToString().Split('\n'))
				if (line.StartsWith("Exception:") || line.StartsWith("Error:")) found.Add(line);
			return string.Join("\n", found);
		}
	}
}
