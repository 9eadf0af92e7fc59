/*
 * Checks the town's procedural generation. On the first load, one allowed base/cliff pair of
 * scenes is loaded and recorded as map_layout, and a tree is placed on each locator. The refiller
 * tops flowers up to a minimum and the scatter adds shells. Re-entering on the same day leaves the
 * contents as the player left them. After a day passes, re-entering regrows the contents but keeps
 * the layout. A second test checks that minimumOneOfEach spreads every object kind over the
 * locators. Item registers guid-tagged prefabs in contentLookup, GenerationObjects builds the
 * generation components inside the town scene's builder, and Contents reads back what was placed.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Example;
using Dallalor.World;
using Dallalor.World.LevelGeneration;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dallalor.Tests
{
    public class CoreAMapTests : GameTest
    {
        /// <summary>
        /// Three locators at x 0, 10 and 20, all at z 20. The assertions compare tree positions
        /// sorted by x against this array.
        /// </summary>
        static readonly Vector3[] points = { new Vector3(0, 0, 20), new Vector3(10, 0, 20), new Vector3(20, 0, 20) };

        /// <summary>
        /// The prefab is added to contentLookup under its guid, so placed or saved contents can be
        /// resolved back to it.
        /// </summary>
        static GameObject Item(GameAssets a, string name, string guid)
        {
            GameObject prefab = Host.CreatePrefab(name);
            prefab.AddComponent<PlaceableItem>().SetGuid(guid);
            prefab.AddComponent<BoxCollider>();
            a.contentLookup.Add(guid, prefab);
            return prefab;
        }

        /// <summary>The town's generation objects: map generator with its base/cliff scenes and dressing, contents generator with its points, refiller, beach scatter.</summary>
        static void GenerationObjects(GameAssets a, GameObject tree, GameObject flower, GameObject shell, GameObject dressing)
        {
            var canvas = new GameObject("MapGenHud");
            // Of the four base × cliff pairs, the three exclusions leave only HillBase with
            // LakeCliffs. Both are at index 1 in their lists, which is why map_layout is expected
            // to be "1.1" and the Hill-Lake dressing to appear.
            Scenes.Add<MapGenerator>("MapGenerator", null, "_villagerManager", a.villagerManager, "instanceSettings", a.instanceSettings,
                "_baseScenes", new List<string> { "MeadowBase", "HillBase" }, "_cliffScenes", new List<string> { "RiverCliffs", "LakeCliffs" },
                "_excludeCombos", new List<MapGenerator.ExcludeCombo>
                {
                    new MapGenerator.ExcludeCombo { baseName = "MeadowBase", cliffName = "RiverCliffs" }, new MapGenerator.ExcludeCombo { baseName = "MeadowBase", cliffName = "LakeCliffs" },
                    new MapGenerator.ExcludeCombo { baseName = "HillBase", cliffName = "RiverCliffs" }
                },
                "canvas", canvas, "comboReadout", canvas.AddComponent<TextMeshProUGUI>(), "baseTextures", new List<Texture2D> { new Texture2D(1, 1), new Texture2D(1, 1) },
                "cliffTextures", new List<Texture2D> { new Texture2D(1, 1), new Texture2D(1, 1) }, "baseThumb", new GameObject("BaseThumb").AddComponent<RawImage>(),
                "cliffThumb", new GameObject("CliffThumb").AddComponent<RawImage>(), "comboDressing", new List<GameObject> { dressing });
            // Tree is the only large-object kind, so every locator is expected to get a tree.
            Scenes.Add<LevelContentsGenerator>("ContentsGenerator", null, "instanceSettings", a.instanceSettings, "_worldTime", a.worldTime,
                "largeObjects", new List<ObjectRange> { new ObjectRange(tree, 1f) }, "largeObjectCastRadius", 1f);
            // The locators are made inside the scene builder, so they exist when the contents
            // generator runs in that scene.
            foreach (Vector3 p in points) new GameObject("Point").AddComponent<MapGeneratorLocator>().transform.position = p;
            // The refiller keeps at least three flowers; "refilObjects" is the component's field
            // name as spelled.
            Scenes.Add<LevelRefiller>("Refiller", null, "instanceSettings", a.instanceSettings, "_worldTime", a.worldTime,
                "refilObjects", new List<LevelRefiller.RefillObject> { new LevelRefiller.RefillObject { itemPrefab = flower, minimumNumber = 3 } });
            // Two shells per game day: the count is 2 after the first load and 4 after one more
            // day.
            Scenes.Add<ScatterPlacement>("Scatter", null, "instanceSettings", a.instanceSettings, "worldTime", a.worldTime, "useGameDays", true,
                "thingsToSpawn", new List<ScatterInfo> { new ScatterInfo { item = shell, amount = 2 } });
        }

        /// <summary>
        /// Only items under the location's contents transform are counted, filtered by guid.
        /// </summary>
        static List<Transform> Contents(string guid) => Object.FindObjectOfType<GameLocation>().contentsTransform.GetComponentsInChildren<PlaceableItem>()
            .Where(i => i.guid == guid).Select(i => i.transform).ToList();

        /// <summary>
        /// Going to the current location reloads the town; the extra frame lets the load begin
        /// before WaitForLevel polls.
        /// </summary>
        static void ReenterTown()
        {
            Globals.levelManager.GoToLocation(Object.FindObjectOfType<GameLocation>().locationData);
            Host.Frame();
            CoreAMenu.WaitForLevel();
        }

        [Fact]
        public void MapIsGeneratedOnceAndItsContentsRegrowNextDay()
        {
            // The save is on day 5, which the generator then records in Town_generated.
            CoreAMenu.WriteSave("instance", "day", "5", "season", "spring", "initial_setup_status", "complete");
            GameAssets a = CoreAMenu.Town(g =>
            {
                GameObject tree = Item(g, "Tree", "tree_01"), flower = Item(g, "Flower", "flower_01"), shell = Item(g, "Shell", "shell_01");
                GameObject dressing = Host.CreatePrefab("Hill-Lake");
                // Each base or cliff scene loads just a placeholder terrain object, so its loaded
                // state can be checked.
                foreach (string map in new[] { "MeadowBase", "HillBase", "RiverCliffs", "LakeCliffs" })
                    Host.RegisterScene(map, () => new GameObject(map + "Terrain"));
                // The builder runs on every load of the town scene, so ReenterTown rebuilds the
                // generators too.
                Host.RegisterScene(Scenes.Town, () => { Scenes.GameplayScene(g.townLocation); GenerationObjects(g, tree, flower, shell, dressing); });
            });
            // Queued instance-setting changes are processed before map_layout and Town_generated
            // are read back.
            a.instanceSettings.ProcessQueue();

            Assert.Equal("1.1", a.instanceSettings.Get("map_layout"));
            Assert.True(SceneManager.GetSceneByName("HillBase").isLoaded);
            Assert.True(SceneManager.GetSceneByName("LakeCliffs").isLoaded);
            Assert.NotNull(GameObject.Find("Hill-Lake(Clone)"));
            Assert.Equal(points, Contents("tree_01").Select(t => t.position).OrderBy(p => p.x));
            Assert.Equal(3, Contents("flower_01").Count);
            Assert.Equal("5", a.instanceSettings.Get("Town_generated"));
            Assert.Equal(2, Contents("shell_01").Count);

            // The middle tree is removed. Re-entering on the same day must not regenerate, so 2
            // trees remain while flowers stay at 3 and shells at 2.
            Object.Destroy(Contents("tree_01").Single(t => t.position.x == 10).gameObject);
            ReenterTown();
            Assert.Equal(2, Contents("tree_01").Count);
            Assert.Equal(3, Contents("flower_01").Count);
            Assert.Equal(2, Contents("shell_01").Count);
            Assert.True(SceneManager.GetSceneByName("HillBase").isLoaded);

            // Moving to day 6 makes the next entry regenerate: all 3 trees return, Town_generated
            // becomes "6" and shells go from 2 to 4.
            Object.FindObjectOfType<GameManager>().worldTime.NextDay(true);
            ReenterTown();
            a.instanceSettings.ProcessQueue();
            Assert.Equal(points, Contents("tree_01").Select(t => t.position).OrderBy(p => p.x));
            Assert.Equal(3, Contents("flower_01").Count);
            Assert.Equal("6", a.instanceSettings.Get("Town_generated"));
            Assert.Equal(4, Contents("shell_01").Count);
            Assert.Equal("1.1", a.instanceSettings.Get("map_layout"));
        }

        [Fact]
        public void EachGenerationPutsOneOfEachOnOtherLocators()
        {
            CoreAMenu.WriteSave("instance", "day", "5", "season", "spring", "initial_setup_status", "complete");
            GameAssets a = CoreAMenu.Town(g =>
            {
                // Six rock kinds weighted 6 down to 1 (rock_0 weighs 6, rock_5 weighs 1), so the
                // weights alone would favour the early kinds.
                var kinds = Enumerable.Range(0, 6).Select(i => new ObjectRange(Item(g, "Rock", "rock_" + i), 6 - i)).ToList();
                Host.RegisterScene(Scenes.Town, () =>
                {
                    Scenes.GameplayScene(g.townLocation);
                    Scenes.Add<LevelContentsGenerator>("ContentsGenerator", null, "instanceSettings", g.instanceSettings, "_worldTime", g.worldTime,
                        "largeObjects", kinds, "largeObjectCastRadius", 1f, "minimumOneOfEach", true);
                    // Six locators at x 0, 10, 20, 30, 40 and 50, one for each kind.
                    for (int i = 0; i < 6; i++) new GameObject("Point").AddComponent<MapGeneratorLocator>().transform.position = new Vector3(10 * i, 0, 20);
                });
            });
            // The guids are joined in x order, so the string records which kind sits on which
            // locator.
            string Rocks() => string.Join(",", Object.FindObjectOfType<GameLocation>().contentsTransform.GetComponentsInChildren<PlaceableItem>()
                .Where(i => i.guid.StartsWith("rock_")).OrderBy(i => i.transform.position.x).Select(i => i.guid));
            string first = Rocks();
            // Six distinct guids means every kind was placed at least once, despite the uneven
            // weights.
            Assert.Equal(6, first.Split(',').Distinct().Count());

            // Every rock is cleared, so the next day's generation is the only source of rocks.
            foreach (PlaceableItem rock in Object.FindObjectOfType<GameLocation>().contentsTransform.GetComponentsInChildren<PlaceableItem>().Where(i => i.guid.StartsWith("rock_")))
                Object.Destroy(rock.gameObject);
            a.worldTime.NextDay(true);
            ReenterTown();

            Assert.Equal(6, Rocks().Split(',').Distinct().Count());
            // The arrangement differs from the first one, so each generation puts the kinds on
            // different locators.
            Assert.NotEqual(first, Rocks());
        }
    }
}
