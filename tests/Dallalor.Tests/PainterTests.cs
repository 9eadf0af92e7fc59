/*
 * Drives the pattern painter easel end to end. MakePainter builds a template easel in code:
 * PainterTool and Painter, their selectors and thumbnails, a wall renderer, a camera rig, the
 * decal and fill painters and a wall template button. It sets their fields by name through Prefab,
 * then instantiates the template, and the tests work only on that clone. StartWall, Stroke and
 * Save replay the player's steps: open the easel, choose the wall template, hold the brush button
 * and confirm the save panel. Each fact then checks the painter's texture, the saved .wpt file in
 * the world's designs folder, the inventory and the game stats.
 */
using System.Collections.Generic;
using System.IO;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using Dallalor.Painting;
using Dallalor.UICore;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Dallalor.Tests
{
	public class PainterTests : GameTest, System.IDisposable
	{
		/// <summary>
		/// Sets the screen back to 1920×1080 fullscreen before the rest of the teardown. The
		/// unqualified Dispose() call cannot bind to this explicit interface implementation, so it
		/// runs the class's other Dispose instead of recursing.
		/// </summary>
		void System.IDisposable.Dispose()
		{
			Screen.SetResolution(1920, 1080, true);
			Dispose();
		}

		/// <summary>
		/// MakePainter sets these to the world and to components of the instantiated easel, not of
		/// the template it copies, so every test step acts on the live clone. defaultWall keeps the
		/// material the preview test expects to see back on the wall.
		/// </summary>
		MakerWorld w;
		PainterTool tool;
		Painter painter;
		Material defaultWall;
		MeshRenderer roomWall;

		/// <summary>The easel: PainterTool and Painter with their panels, a red paint in the backpack and a wall template.</summary>
		void MakePainter()
		{
			w = new MakerWorld("5");
			// The only paint given is red, so a stroke lays red on the white canvas. The save test
			// expects this single paint to be gone from the inventory afterwards.
			w.paint.GetComponent<Pattern>().mainColor = Color.red;
			w.Give(w.paint, 1);

			// The template easel is configured in place and copied only at the end, so every
			// setting below travels into the clone.
			GameObject go = Prefab.Make("Painter", typeof(InputReceiver), typeof(PainterTool), typeof(Painter));
			PainterTool t = go.GetComponent<PainterTool>();
			Painter p = go.GetComponent<Painter>();
			t.painter = p;
			MakerWorld.Buttons(go, ("cancel", t.Cancel), ("confirm", t.ConfirmPressed));

			// An 8×8 brush texture: Repeat supplies exactly the 64 white pixels it needs.
			var brushTexture = new Texture2D(8, 8);
			brushTexture.SetPixels(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(Color.white, 64)));
			Brush brush = ScriptableObject.CreateInstance<Brush>();
			brush.texture = brushTexture;
			GameObject brushItem = Prefab.Make("brush_round", typeof(BrushGameObject));
			brushItem.GetComponent<BrushGameObject>().brush = brush;
			brushItem.GetComponent<BrushGameObject>().SetGuid("brush_round");
			var brushes = ScriptableObject.CreateInstance<ItemList>();
			brushes.items = new List<GameObject> { brushItem };
			var paints = ScriptableObject.CreateInstance<ItemList>();
			paints.items = new List<GameObject> { w.paint };
			// Private serialized fields are set by name, as a scene file would give them. The same
			// brush selector object is handed to both the tool (brushesSelector) and the painter
			// (brushesArea).
			Prefab.Set(t, "brushList", brushes);
			Prefab.Set(t, "allPaints", paints);
			Prefab.Set(t, "saveVersion", WUserCreation.Version.V0_5_05);
			UI_ItemSelector brushUI = Selector(go, "Brushes");
			Prefab.Set(t, "brushesSelector", brushUI);
			Prefab.Set(t, "paintSelector", Selector(go, "Paints"));
			Prefab.Set(t, "recentBrushes", Thumbs<UI_ItemBrushThumb>(go));
			Prefab.Set(t, "recentPaints", Thumbs<UI_ItemPaintSwatch>(go));
			Prefab.Set(t, "patternChoicePanel", Prefab.Child(go, "Choice", typeof(RectTransform), typeof(AppearAnimation)));
			// The wall starts with this named Standard material. Previewing in the room replaces
			// it, and cancelling the preview must put this exact instance back.
			defaultWall = new Material(Shader.Find("Standard")) { name = "default_wall" };
			GameObject wall = Prefab.Child(go, "RoomWall", typeof(MeshFilter), typeof(MeshRenderer));
			wall.GetComponent<MeshRenderer>().sharedMaterial = defaultWall;
			Prefab.Set(t, "wallRenderers", new List<Renderer> { wall.GetComponent<MeshRenderer>() });
			Prefab.Set(t, "defaultWallMaterial", defaultWall);

			GameObject rig = Prefab.Child(go, "CameraRig", typeof(CreatorCameraController));
			rig.GetComponent<CreatorCameraController>().cam = Prefab.Child(rig, "Camera", typeof(Camera));
			p.cameraController = rig.GetComponent<CreatorCameraController>();
			Prefab.Set(p, "defaultBrush", brush);
			Prefab.Set(p, "brushesArea", brushUI);
			Prefab.Set(p, "brushMinSize", 0.05f);
			Prefab.Set(p, "brushMaxSize", 0.25f);
			// The decal and fill painters sit on child objects of the easel, so the instantiation
			// copies them with it.
			Prefab.Set(p, "decalPainter", Prefab.Child(go, "Decal", typeof(P3dPaintDecal)).GetComponent<P3dPaintDecal>());
			Prefab.Set(p, "fillPainter", Prefab.Child(go, "Fill", typeof(P3dPaintFill)).GetComponent<P3dPaintFill>());
			// The paint canvas is a separate object, not a child of the easel, so instantiating
			// the easel does not clone it. Its mesh is the unit quad built by Quad.
			GameObject canvas = Prefab.Make("WallCanvas", typeof(MeshFilter), typeof(MeshRenderer));
			canvas.GetComponent<MeshFilter>().sharedMesh = Quad();
			Prefab.Set(p, "floorWallsMesh", canvas);

			// The wall template button points back to the tool and offers the Wall area. StartWall
			// clicks the clone of this button to begin a wall pattern.
			GameObject template = Prefab.Child(go, "WallTemplate", typeof(RectTransform), typeof(UI_PainterTemplateButton));
			template.GetComponent<UI_PainterTemplateButton>().painter = t;
			Prefab.Set(template.GetComponent<UI_PainterTemplateButton>(), "area", PatternType.Wall);

			// Every component whose type comes from the game's own assembly is passed to
			// Prefab.Fill after the explicit settings above. The true argument includes inactive
			// children, so none is skipped.
			foreach (Component c in go.GetComponentsInChildren<Component>(true))
				if (c.GetType().Assembly == typeof(ContentManager).Assembly) Prefab.Fill(c);
			// This is set after the Fill pass, so whatever Fill put in linkedObject does not reach
			// the clone.
			go.GetComponent<InputReceiver>().linkedObject = null;

			// Instantiate copies the configured template. tool, painter and roomWall are then read
			// from this copy, and the interaction hook is registered on it.
			GameObject easel = Object.Instantiate(go);
			tool = easel.GetComponent<PainterTool>();
			painter = easel.GetComponent<Painter>();
			roomWall = easel.transform.Find("RoomWall").GetComponent<MeshRenderer>();
			MakerWorld.OnInteract(easel, tool.InteractStart);
			Host.Frame();
		}

		/// <summary>
		/// Creates a named selector child and gives it a filled item button as itemUIPrefab, so the
		/// selector has a button to create for each item.
		/// </summary>
		static UI_ItemSelector Selector(GameObject parent, string name)
		{
			UI_ItemSelector ui = Prefab.Child(parent, name, typeof(RectTransform), typeof(UI_ItemSelector)).GetComponent<UI_ItemSelector>();
			GameObject button = Prefab.Make("ItemButton", typeof(RectTransform), typeof(UI_Item));
			Prefab.Fill(button.GetComponent<UI_Item>());
			Prefab.Set(ui, "itemUIPrefab", button);
			return ui;
		}

		/// <summary>
		/// Builds three thumbnails of type T, each with a RawImage. Each is a child named after the
		/// type plus its index, for example UI_ItemPaintSwatch0 to UI_ItemPaintSwatch2.
		/// </summary>
		static T[] Thumbs<T>(GameObject parent) where T : UI_Item
		{
			var thumbs = new T[3];
			for (int i = 0; i < 3; i++)
			{
				thumbs[i] = Prefab.Child(parent, typeof(T).Name + i, typeof(RectTransform), typeof(RawImage), typeof(T)).GetComponent<T>();
				Prefab.Fill(thumbs[i]);
			}
			return thumbs;
		}

		/// <summary>
		/// Builds a 1×1 quad in the XY plane with its bottom edge on y = 0, centred on x = 0, and
		/// normals facing −z. Triangles 0,2,1 and 1,2,3 split it along the diagonal from vertex 1
		/// to vertex 2. Its UVs span the whole texture, so the quad's centre (0, 0.5) maps to the
		/// texture centre that Centre reads.
		/// </summary>
		static Mesh Quad()
		{
			var mesh = new Mesh();
			mesh.vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
			mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
			mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
			mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
			mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>Opens the easel and picks the wall template, as the player does at the pattern choice screen.</summary>
		void StartWall()
		{
			// The frames between steps let the easel's own updates run before the next action: one
			// after opening, two after choosing the template.
			w.avatar.InteractWith(tool.gameObject);
			Host.Frame();
			tool.GetComponentInChildren<UI_PainterTemplateButton>().Clicked(null);
			Host.Frame();
			Host.Frame();
		}

		/// <summary>Puts the cursor on the canvas centre and holds the brush button down for a few frames.</summary>
		void Stroke()
		{
			// The brush button stays down for two frames so the painter sees a held stroke; the
			// release frame ends it.
			Rewired.Player input = w.avatar.rewiredPlayer;
			input.SetButton("paint brush down", true);
			Host.Frame();
			Host.Frame();
			input.SetButton("paint brush down", false);
			Host.Frame();
		}

		/// <summary>
		/// Integer division picks the centre pixel: a 256-wide texture gives column 128, and a
		/// width of 5 gives column 2.
		/// </summary>
		Color Centre(Texture2D t) => t.GetPixel(t.width / 2, t.height / 2);

		/// <summary>Saves the pattern on the easel as the save panel's confirm does, and returns the file.</summary>
		string Save()
		{
			// The save is confirmed directly, then up to 600 frames run until the easel
			// deactivates, which the test takes as the end of the save. The first .wpt file in the
			// designs folder is returned.
			tool.ShowSaveUI();
			tool.SaveScreenConfirm();
			Host.RunUntil(() => !tool.gameObject.activeSelf, 600);
			return Directory.GetFiles(w.designs, "*.wpt")[0];
		}

		/// <summary>
		/// Saves a red stroke, then reopens the easel with Edit Existing and picks that pattern
		/// from the backpack. It checks Erase and Undo on the texture and saves the erased version.
		/// The second save must reuse the first pattern's guid and leave a single .wpt file, so
		/// editing overwrites the design rather than adding one, and the backpack still holds one
		/// of the item.
		/// </summary>
		[Fact]
		public void M8_EditingAPatternKeepsItsGuidAndPaints()
		{
			MakePainter();
			StartWall();
			Stroke();
			var first = new WUserPattern(Save());
			// The saved pattern's item is found through the content manager by the guid read back
			// from the file.
			GameObject item = ContentManager.manager.Search(first.guid);

			w.avatar.InteractWith(tool.gameObject);
			Host.Frame();
			tool.EditExisting();
			w.PickFromBackpack(item);
			// After loading, the centre is red again. Erase turns it white and Undo brings back
			// red; the second Erase is what gets saved.
			Assert.Equal(Color.red, Centre(painter.paintableTexture.GetReadableCopy()));
			painter.Erase();
			Assert.Equal(Color.white, Centre(painter.paintableTexture.GetReadableCopy()));
			painter.Undo();
			Assert.Equal(Color.red, Centre(painter.paintableTexture.GetReadableCopy()));
			painter.Erase();
			var edited = new WUserPattern(Save());

			Assert.Equal("", w.Errors());
			Assert.Equal(first.guid, edited.guid);
			Assert.Single(Directory.GetFiles(w.designs, "*.wpt"));
			// LoadImage resizes the 2×2 placeholder to the stored image's own size, so Centre
			// reads the saved image.
			var pixels = new Texture2D(2, 2);
			pixels.LoadImage(edited.data.bytes);
			Assert.Equal(Color.white, Centre(pixels));
			Assert.Equal(1, w.inventory.GetCount(item));
		}

		/// <summary>
		/// Previewing swaps the wall's first material for one named Preview Material whose main
		/// texture carries the stroke. The first cancel restores the default wall material, the
		/// second shows the quit confirmation, and confirm closes the easel without errors.
		/// </summary>
		[Fact]
		public void M9_PreviewInRoomShowsThePatternOnTheWallsAndPutsThemBack()
		{
			MakePainter();
			StartWall();
			Stroke();
			tool.PreviewInRoom();
			// RunUntil with a condition that never holds is a plain wait, here 30 frames.
			Host.RunUntil(() => false, 30);
			Material shown = roomWall.materials[0];
			Assert.Equal("Preview Material", shown.name);
			Assert.Equal(Color.red, Centre((Texture2D)shown.GetTexture("_MainTex")));

			w.Press("cancel");
			Assert.Equal(defaultWall, roomWall.materials[0]);
			w.Press("cancel");
			Assert.True(((GameObject)Prefab.Get(tool, "quitConfirmationUI")).activeSelf);
			w.Press("confirm");
			Assert.Equal("", w.Errors());
			Assert.False(tool.gameObject.activeSelf);
		}

		/// <summary>
		/// Loads a pattern saved in the older WUserPattern format as an item and gives it to the
		/// player. Picking it for editing must load nothing into the painter, show a UI message and
		/// leave the easel open.
		/// </summary>
		[Fact]
		public void PatternFromAnOlderVersionLoadsButIsNotEdited()
		{
			MakePainter();
			var old = new WUserPattern(4, 4);
			var pixels = new Color[16];
			// Of the sixteen pixels, the first eight are red and the rest white. The asserts at
			// (0,0) and (3,3) check one pixel from each half on the loaded item's texture.
			for (int i = 0; i < 16; i++) pixels[i] = i < 8 ? Color.red : Color.white;
			old.SetPixels(pixels);
			old.area = (int)PatternType.Wall;
			string path = old.Save();
			// Item2 of the returned pair is the pattern's item GameObject; it is given once so it
			// shows in the backpack.
			GameObject item = ContentManager.manager.customContentLookup.LoadCustomPattern(path, true).Item2;
			w.Give(item, 1);
			var texture = (Texture2D)item.GetComponent<Pattern>().patternMaterial.GetTexture("_MainTex");
			Assert.Equal(Color.red, texture.GetPixel(0, 0));
			Assert.Equal(Color.white, texture.GetPixel(3, 3));

			w.avatar.InteractWith(tool.gameObject);
			Host.Frame();
			tool.EditExisting();
			w.PickFromBackpack(item);

			Assert.Equal("", w.Errors());
			Assert.Null(painter.paintableTexture);
			Assert.Null(painter.editingPattern);
			Assert.NotNull(Object.FindObjectOfType<UI.Message>());
			Assert.True(tool.gameObject.activeSelf);
		}

		/// <summary>
		/// Paints one red stroke on the wall template and saves it through the save panel. The
		/// file's area must be Wall, with a red centre pixel and a white corner. The single paint
		/// must be used up, the new pattern held once by its guid, and the paintings_made stat at
		/// 1.
		/// </summary>
		[Fact]
		public void M7_PaintedWallPatternIsSavedWithItsPixels()
		{
			MakePainter();
			StartWall();
			Stroke();
			// The texture is read before saving, so this red comes from the live painter, not from
			// the file.
			Color centre = Centre(painter.paintableTexture.GetReadableCopy());
			Assert.Equal("", w.Errors());
			Assert.Equal(Color.red, centre);

			tool.ShowSaveUI();
			tool.SaveScreenConfirm();
			Host.RunUntil(() => !tool.gameObject.activeSelf, 600);

			Assert.Equal("", w.Errors());
			string[] files = Directory.GetFiles(w.designs, "*.wpt");
			Assert.Single(files);
			var saved = new WUserPattern(files[0]);
			Assert.Equal((int)PatternType.Wall, saved.area);
			var pixels = new Texture2D(2, 2);
			pixels.LoadImage(saved.data.bytes);
			Assert.Equal(Color.red, Centre(pixels));
			Assert.Equal(Color.white, pixels.GetPixel(0, 0));
			Assert.Equal(0, w.inventory.GetCount(w.paint));
			Assert.Equal(1, w.inventory.GetCountByID(saved.guid));
			Assert.Equal(1, GameStats.GetStat("paintings_made").value);
		}
	}
}
