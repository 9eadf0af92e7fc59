/*
 * Tests for the design workbench, driven through a MakerWorld fixture: each test builds a world at
 * a given progress string, interacts with the chooser, places and edits pieces, then saves or
 * leaves. They check UI state, inventory counts, design files under the designs folder, content
 * lookups and stats. Frames are advanced by hand with Host.Frame or Host.RunUntil, so several
 * steps rely on a frame passing between an input and its effect. Pressing a button is always a
 * set-true, frame, set-false sequence on the rewired player.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
	public class MakerTests : GameTest, System.IDisposable
	{
		/// <summary>
		/// Because the class lists IDisposable itself, this explicit implementation is what xUnit
		/// calls; it puts the screen back to 1920x1080 full screen before the rest of the teardown
		/// in Dispose().
		/// </summary>
		void System.IDisposable.Dispose()
		{
			Screen.SetResolution(1920, 1080, true);
			Dispose();
		}

		/// <summary>
		/// Progress "0" hides the new-design button and selects the existing-designs button. "4"
		/// shows it, blocks the backpack and selects it. "5" shows it with the backpack open.
		/// </summary>
		[Theory]
		[InlineData("0", false, false, "chooseExistingButton")]
		[InlineData("4", true, true, "fromNewButton")]
		[InlineData("5", true, false, "chooseExistingButton")]
		public void M1_OpeningTheTableOffersWhatTheProgressAllows(string progress, bool canMakeNew, bool backpackBlocked, string selected)
		{
			var w = new MakerWorld(progress);
			w.avatar.InteractWith(w.chooser.gameObject);
			// One frame lets the chooser open and set the event system's selection.
			Host.Frame();

			Assert.Equal("", w.Errors());
			Assert.True(w.maker);
			// The maker component exists but stays inactive while only the chooser is open.
			Assert.False(w.maker.gameObject.activeSelf);
			Assert.True(((GameObject)Prefab.Get(w.chooser, "canvas")).activeSelf);
			Assert.Equal(canMakeNew, w.chooser.fromNewButton.activeSelf);
			Assert.Equal(backpackBlocked, ((GameObject)Prefab.Get(w.chooser, "fromBackpackBlockedUI")).activeSelf);
			Assert.Same(Prefab.Get(w.chooser, selected), Object.FindObjectOfType<UnityEngine.EventSystems.EventSystem>().currentSelectedGameObject);
		}

		/// <summary>
		/// With no progress the table is locked: the carpenter's dialog appears and the chooser
		/// canvas stays hidden.
		/// </summary>
		[Fact]
		public void M1_TheTableIsLockedInANewGameAndTheCarpenterSaysSo()
		{
			var w = new MakerWorld(null);
			w.avatar.InteractWith(w.chooser.gameObject);
			TMPro.TextMeshProUGUI text = w.avatar.hud.dialog.transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>();
			// Waits up to 300 steps for the line to appear; on failure the message carries the
			// current text and any errors.
			Assert.True(Host.RunUntil(() => text.text == "Please don't touch my workbench!", 300), text.text + w.Errors());
			Assert.Equal("Carpenter", w.avatar.hud.dialog.villager.name);
			Assert.False(((GameObject)Prefab.Get(w.chooser, "canvas")).activeSelf);
		}

		[Fact]
		public void M2_DesignFromBlueprintIsSavedAndFound()
		{
			// 5 wood and 1 paint; three dropped pieces leave 2 wood.
			var w = new MakerWorld("5");
			w.Give(w.wood, 5);
			w.Give(w.paint, 1);
			Maker.Maker maker = w.StartDesign();
			GameObject top = w.Drop(w.plank);
			GameObject leg = w.Drop(w.post);
			GameObject spare = w.Drop(w.post);
			Assert.Equal(2, w.inventory.GetCount(w.wood));

			w.Click(leg);
			Vector3 before = leg.transform.position;
			w.Handle(TransformType.Translate, 1f, 0f);
			Assert.True(leg.transform.position.x > before.x, "moved " + leg.transform.position);
			w.Handle(TransformType.Rotate, 1f, 0f);
			Assert.NotEqual(0f, leg.transform.localEulerAngles.y);
			w.Handle(TransformType.Scale, 0f, 1f);
			Assert.True(leg.transform.localScale.y > 1f, "scaled " + leg.transform.localScale);
			// The cursor is placed in screen space from the maker camera, so the spare post lies
			// under it when the click lands.
			maker.controls.cursorPosition = maker.cameraController.cam.GetComponent<Camera>().WorldToScreenPoint(spare.transform.position);
			Host.Frame();
			w.avatar.rewiredPlayer.SetButton("maker click left", true);
			Host.Frame();
			w.avatar.rewiredPlayer.SetButton("maker click left", false);
			// The click selects only the spare post, so Delete removes just that piece and returns
			// its wood: 2 + 1 = 3.
			Assert.Equal(new[] { spare }, maker.transformWidget.editingPieces);
			maker.Delete();
			Host.Frame();
			Assert.Empty(maker.transformWidget.editingPieces);
			Assert.Equal(3, w.inventory.GetCount(w.wood));
			maker.SetPaint(w.paint.GetComponent<Pattern>());
			w.Click(top);
			maker.DeselectPaint();
			Assert.Equal("", w.Errors());

			// The guid is read before Save, since the saved file names and the content search both
			// use it.
			string guid = maker.creation.objectData.guid;
			w.Save();
			Assert.Equal("", w.Errors());

			Assert.True(File.Exists(w.designs + guid + ".wobt"));
			var saved = new WUserCreatedObject(w.designs + guid + ".wob");
			Assert.Equal("bp_table", saved.data.blueprint);
			Assert.Equal(new[] { "piece_plank", "piece_post" }, saved.data.recipe.Select(r => r.guid).OrderBy(g => g));
			Assert.Equal("paint_red", saved.data.recipe.Single(r => r.guid == "piece_plank").pattern);
			// The two remaining pieces give 16 vertices in 2 submeshes.
			Assert.Equal(16, saved.data.mesh.vertices.Length);
			Assert.Equal(2, saved.data.mesh.subMeshes.Length);
			GameObject design = ContentManager.manager.Search(guid);
			// After saving, one copy of the design is in the backpack. The 2 wood it used stays
			// spent, the paint is used up, and the design's cost reports 2 wood.
			Assert.Equal(1, w.inventory.GetCount(design));
			Assert.Equal(3, w.inventory.GetCount(w.wood));
			Assert.Equal(0, w.inventory.GetCount(w.paint));
			Assert.Equal(2, saved.data.GetCosts()[w.wood]);
			Assert.Equal(1, GameStats.GetStat("designs_made").value);
		}
	
		[Fact]
		public void M3_RedesignFromBackpackReplacesTheItem()
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 2);
			GameObject old = w.Design("Stool", w.plank, w.post, w.post);
			w.Give(old, 1);
			w.avatar.InteractWith(w.chooser.gameObject);
			OnInteractMaker(w);
			w.chooser.SelectFromBackpack();
			w.PickFromBackpack(old);
			w.chooser.Edit();
			// Two frames pass before the reloaded creation is inspected.
			Host.Frame();
			Host.Frame();
			Maker.Maker maker = w.maker;
			// All three saved pieces come back as children of the creation, and so does its custom
			// name.
			Assert.Equal(3, maker.creation.transform.childCount);
			Assert.Equal("Stool", maker.creation.objectData.data.customName);

			GameObject spare = maker.creation.transform.GetChild(2).gameObject;
			w.Click(spare);
			maker.Delete();
			Host.Frame();
			Assert.Equal(3, w.inventory.GetCount(w.wood));
			string guid = maker.creation.objectData.guid;
			w.Save();

			Assert.Equal("", w.Errors());
			// Saving swaps the old stool for the redesign, which has two recipe entries.
			Assert.Equal(0, w.inventory.GetCount(old));
			GameObject redesign = ContentManager.manager.Search(guid);
			Assert.Equal(1, w.inventory.GetCount(redesign));
			Assert.Equal(2, ContentManager.manager.customContentLookup.Find(guid).data.recipe.Length);
			Assert.Equal(3, w.inventory.GetCount(w.wood));
		}

		[Fact]
		public void M4_CopyOfAnExistingDesignTakesItsCosts()
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 4);
			GameObject stool = w.Design("Stool", w.plank, w.post, w.post);
			w.avatar.InteractWith(w.chooser.gameObject);
			w.chooser.BrowseExisting(false);
			var selector = w.chooser.GetComponentInChildren<ExistingDesignSelector>();
			selector.Selected(stool.GetComponent<ItemBase>().guid);
			w.chooser.MakeCopy();
			// The condition is never true, so this is a fixed wait of 90 steps for the copy to
			// finish.
			Host.RunUntil(() => false, 90);

			Assert.Equal("", w.Errors());
			Assert.Equal(1, w.inventory.GetCount(stool));
			Assert.Equal(1, w.inventory.GetCount(w.wood));
			Assert.Equal(1, GameStats.GetStat("copies_made").value);
		}

		[Theory]
		[InlineData(3, 2)]
		[InlineData(1, 1)] // the wood of one piece is gone: that piece is left out
		public void M5_AutosaveIsResumedAfterTheGameClosed(int wood, int pieces)
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 2);
			w.StartDesign();
			w.Drop(w.plank);
			w.Drop(w.post);
			// A fixed wait long enough for exactly one autosave file to be written.
			Host.RunUntil(() => false, 125, 1f);
			string[] autosaves = Directory.GetFiles(w.designs, "*_autosave.wob");
			Assert.Single(autosaves);
			Assert.Equal("", w.Errors());

			// The host reset and the fresh world stand for the game being closed and opened again.
			Host.Reset();
			w = new MakerWorld("5");
			w.Give(w.wood, wood);
			w.avatar.InteractWith(w.chooser.gameObject);
			OnInteractMaker(w);
			w.chooser.NewFromBlueprint();
			w.chooser.Cancel(false); // back on the resume prompt only closes it
			Assert.Single(Directory.GetFiles(w.designs, "*_autosave.wob"));
			w.chooser.NewFromBlueprint();
			// Confirming the resume prompt rebuilds the autosaved design and charges wood for each
			// piece it restores.
			w.chooser.ConfirmPressed();
			Host.Frame();

			Assert.Equal("", w.Errors());
			Assert.Equal(pieces, w.maker.creation.transform.childCount);
			Assert.Equal("bp_table", w.maker.creation.objectData.data.blueprint);
			Assert.Equal(wood - pieces, w.inventory.GetCount(w.wood));
			w.maker.ExitClicked();
			Host.Frame();
			// Leaving the designer deletes every autosave file and gives back the restored pieces'
			// wood.
			Assert.Empty(Directory.GetFiles(w.designs, "*_autosave.*"));
			Assert.Equal(wood, w.inventory.GetCount(w.wood));
		}

		[Fact]
		public void M6_LeavingTheDesignerReturnsThePieces()
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 3);
			Maker.Maker maker = w.StartDesign();
			w.Drop(w.plank);
			w.Drop(w.post);
			// 3 wood, less the plank and post, leaves 1.
			Assert.Equal(1, w.inventory.GetCount(w.wood));
			Host.RunUntil(() => !maker.isLoading, 120);
			// The first cancel only clears the selection. The second cancel, with its confirm,
			// leaves the designer.
			w.Press("cancel");
			Assert.Empty(maker.transformWidget.editingPieces);
			w.Press("cancel");
			w.Press("confirm");
			Host.Frame();

			Assert.Equal("", w.Errors());
			// Unity's bool conversion is false once the maker object is destroyed. No designs
			// folder is ever created, because nothing was saved.
			Assert.False(maker);
			Assert.Equal(3, w.inventory.GetCount(w.wood));
			Assert.False(Directory.Exists(w.designs));
		}

		/// <summary>
		/// Shapes of test builds: a plank with a post, the post scaled too tall, two posts, two
		/// planks, or a plank with two posts.
		/// </summary>
		public enum Build { TableFits, LegTooTall, PostsOnly, TwoPlanks, ThreeWoodPieces }

		/// <summary>
		/// Each case sets a single rule on the blueprint and checks whether Save gets past it. For
		/// example, "three wood" fails for TableFits, which has two wood pieces, and passes for
		/// ThreeWoodPieces, which has three.
		/// </summary>
		[Theory]
		[InlineData(Build.TableFits, "size", true)]
		[InlineData(Build.LegTooTall, "size", false)]
		[InlineData(Build.PostsOnly, "minimum", false)]
		[InlineData(Build.TableFits, "minimum", true)]
		[InlineData(Build.PostsOnly, "piece", false)]
		[InlineData(Build.TwoPlanks, "piece", true)]
		[InlineData(Build.TwoPlanks, "exactly one plank", false)]
		[InlineData(Build.TableFits, "three wood", false)]
		[InlineData(Build.ThreeWoodPieces, "three wood", true)]
		public void BlueprintRulesDecideWhetherTheDesignMaySave(Build build, string rule, bool passes)
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 5);
			Maker.Maker maker = w.StartDesign();
			GameObject first = w.Drop(build == Build.PostsOnly ? w.post : w.plank);
			GameObject second = w.Drop(build == Build.TwoPlanks ? w.plank : w.post);
			if (build == Build.ThreeWoodPieces) w.Drop(w.post);
			// The first piece is raised to 0.9. For LegTooTall the second is stretched to 2.5 in
			// y, which breaks the size rule's limit.
			first.transform.localPosition = new Vector3(0f, 0.9f, 0f);
			if (build == Build.LegTooTall) second.transform.localScale = new Vector3(1f, 2.5f, 1f);
			// The mesh builder is told about the moved and scaled pieces, so the rules see their
			// new shape. The third post is not passed here.
			foreach (GameObject piece in new[] { first, second }) maker.creation.meshBuilder.PieceUpdated(piece);

			BlueprintRule check = w.sizeRule;
			if (rule == "minimum")
			{
				// Minimum mode with limits of 0.5, 0.5 and 0.2: the table passes, while two posts
				// alone fall short.
				w.sizeRule.mode = BlueprintRuleSize.Mode.MinimumSize;
				w.sizeRule.scaleLimits = new Vector3(0.5f, 0.5f, 0.2f);
			}
			if (rule == "piece" || rule == "exactly one plank") check = w.pieceRule;
			if (rule == "exactly one plank") Prefab.Set(w.pieceRule, "mustBeSame", true);
			if (rule == "three wood")
			{
				// A fresh resource rule needs three pieces of wood resource.
				check = ScriptableObject.CreateInstance<BlueprintRuleResource>();
				Prefab.Set(check, "piecesRequired", 3);
				Prefab.Set(check, "itemType", Item.Type.Resource);
				Prefab.Set(check, "resourceType", Item.ResourceType.Wood);
			}
			// Replacing the rule list means only the rule under test is checked.
			maker.creation.blueprint.GetComponent<MakerBlueprint>().rules = new List<BlueprintRule> { check };
			maker.Save();

			Assert.Equal("", w.Errors());
			// The thumbnail capture only becomes active when the rules let the save go ahead.
			Assert.Equal(passes, maker.thumbnailCapture.gameObject.activeSelf);
		}

		[Fact]
		public void ClickPicksThePieceUnderTheCursorByItsColour()
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 2);
			Maker.Maker maker = w.StartDesign();
			GameObject plank = w.Drop(w.plank);
			// The plank is moved 3 units aside so the post does not cover it, and the newly
			// dropped post becomes the selection.
			w.Handle(TransformType.Translate, -3f, 0f);
			GameObject post = w.Drop(w.post);
			Assert.Same(post, maker.transformWidget.editingPieces[0]);

			Host.RunUntil(() => !maker.isLoading, 120);
			w.Press("cancel");
			Assert.Empty(maker.transformWidget.editingPieces);
			Camera cam = maker.cameraController.cam.GetComponent<Camera>();
			// The cursor is aimed at the centre of the plank's rendered bounds.
			maker.controls.cursorPosition = cam.WorldToScreenPoint(plank.GetComponentInChildren<MeshRenderer>().bounds.center);
			Host.Frame();
			w.avatar.rewiredPlayer.SetButton("maker click left", true);
			Host.Frame();
			w.avatar.rewiredPlayer.SetButton("maker click left", false);
			// Two more frames pass before the picker's result is checked.
			Host.Frame();
			Host.Frame();

			Assert.Equal("", w.Errors());
			Assert.Same(plank, maker.picker.selectedPiece);
			Assert.Same(plank, maker.transformWidget.editingPieces[0]);
		}

		[Fact]
		public void UndoRevertsEachKindOfStep()
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 3);
			w.Give(w.paint, 1);
			Maker.Maker maker = w.StartDesign();
			GameObject plank = w.Drop(w.plank);
			GameObject post = w.Drop(w.post);

			// Undoing the drop destroys the post and refunds one wood: 3 - 2 + 1 = 2.
			maker.Undo();
			Host.Frame();
			Assert.False(post);
			Assert.Equal(2, w.inventory.GetCount(w.wood));

			w.Click(plank);
			Vector3 start = plank.transform.position;
			w.Handle(TransformType.Translate, 1f, 0f);
			Assert.NotEqual(start, plank.transform.position);
			maker.Undo();
			// Undoing the move restores the exact earlier position.
			Assert.Equal(start, plank.transform.position);

			maker.SetPaint(w.paint.GetComponent<Pattern>());
			w.Click(plank);
			maker.DeselectPaint();
			Assert.StartsWith("paint_red_mat", plank.GetComponentInChildren<MeshRenderer>().sharedMaterial.name);
			maker.Undo();
			// The material name shows the paint has been reverted to bare wood.
			Assert.StartsWith("wood_mat", plank.GetComponentInChildren<MeshRenderer>().sharedMaterial.name);

			w.Click(plank);
			maker.Delete();
			Host.Frame();
			// Delete only deactivates the plank and refunds its wood, so undo can bring the same
			// object back under the creation and charge the wood again.
			Assert.False(plank.activeSelf);
			Assert.Equal(3, w.inventory.GetCount(w.wood));
			maker.Undo();
			Host.Frame();
			Assert.True(plank.activeSelf);
			Assert.Same(maker.creation.transform, plank.transform.parent);
			Assert.Equal(2, w.inventory.GetCount(w.wood));
			Assert.Equal("", w.Errors());
		}

		[Fact]
		public void DesignFileFromAnOlderVersionIsLoadedAndCopied()
		{
			var w = new MakerWorld("5");
			w.Give(w.wood, 2);
			// A design file in the older binary format, with identity transforms and ingredient
			// guids taken from the piece prefabs' names.
			var data = new WObjectData
			{
				guid = "old-design",
				customName = "Old bench",
				creator = "Old player",
				blueprint = "bp_table",
				recipe = new[] { w.plank, w.post }.Select(p => new WObjectIngredientData { guid = p.name, pos = new float3(Vector3.zero), rot = new float3(Vector3.zero), scale = new float3(Vector3.one) }).ToArray()
			};
			Directory.CreateDirectory(w.designs);
			// BinaryFormatter is obsolete in current .NET, so its warning is switched off just for
			// this call.
			using (FileStream file = File.Create(w.designs + "old-design.wob"))
#pragma warning disable SYSLIB0011
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(file, data);
#pragma warning restore SYSLIB0011

			// The content search finds the design straight from the file on disk, keeping its
			// custom name.
			GameObject bench = ContentManager.manager.Search("old-design");
			Assert.NotNull(bench);
			Assert.Equal("Old bench", bench.GetComponent<ItemBase>().customName);
			w.avatar.InteractWith(w.chooser.gameObject);
			w.chooser.BrowseExisting(false);
			w.chooser.GetComponentInChildren<ExistingDesignSelector>().Selected("old-design");
			w.chooser.MakeCopy();
			Host.RunUntil(() => false, 90);

			Assert.Equal("", w.Errors());
			// Copying the old design charges both pieces' wood.
			Assert.Equal(1, w.inventory.GetCount(bench));
			Assert.Equal(0, w.inventory.GetCount(w.wood));
		}

		/// <summary>
		/// Used after interacting with the chooser in the redesign and resume tests, before any
		/// chooser button is pressed.
		/// </summary>
		static void OnInteractMaker(MakerWorld w) => MakerWorld.OnInteract(w.maker.gameObject, w.maker.StartMaking);
	}
}
