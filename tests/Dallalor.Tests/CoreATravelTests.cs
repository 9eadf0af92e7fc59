/*
 * Tests travel between locations through doors. TownWithBeach replaces the town scene with one
 * holding a door to a beach scene, and registers a beach scene with a door back. Each test enters
 * a door and waits for the target scene and the level. It then checks where the player appears,
 * whether the town's contents were saved and restored, and that the level manager is no longer
 * transitioning.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Example;
using Dallalor.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    public class CoreATravelTests : GameTest
    {
        GameLocationData beach;

        /// <summary>
        /// Builds a door to the given location, with an Exit child at the given world position.
        /// Arriving players are placed at the exit of the door in the destination scene, for
        /// example (10, 0, 10) on the beach.
        /// </summary>
        static Door Door(GameLocationData to, Vector3 exit)
        {
            var door = new GameObject("DoorTo" + to.name).AddComponent<Door>();
            door.location = to;
            door.exitTransform = new GameObject("Exit").transform;
            door.exitTransform.SetParent(door.transform, false);
            door.exitTransform.position = exit;
            return door;
        }

        /// <summary>The town with a door to a beach scene, and the beach with a door back.</summary>
        GameAssets TownWithBeach() => CoreAMenu.Town(a =>
        {
            CoreAMenu.WriteSave("instance", "visited_izakaya", "true");
            beach = Scenes.Asset<GameLocationData>("Beach", "locationType", GameLocationData.LocationType.Town, "wondervilleLocation", true);
            // The second test sets this list to null to show a location without banks still loads.
            beach.audioBanks = new List<string> { "Master" };
            beach.indoors = false;
            Host.RegisterScene(Scenes.Town, () => { Scenes.GameplayScene(a.townLocation); Door(beach, new Vector3(-4, 0, 1)); });
            Host.RegisterScene("Beach", () => { Scenes.GameplayScene(beach); Door(a.townLocation, new Vector3(10, 0, 10)); });
        });

        [Fact]
        public void DoorTakesThePlayerToTheNextLocationAndBack()
        {
            GameAssets a = TownWithBeach();
            var bench = Object.FindObjectOfType<PlaceableItem>();
            // The bench is moved so its position can be checked after the town is saved on leaving
            // and loaded again on return.
            bench.transform.position = new Vector3(7, 0, 7);

            Object.FindObjectOfType<Door>().Enter();
            // The avatar is hidden as soon as the transition starts.
            Assert.False(Avatar.player0.gameObject.activeSelf);
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "Beach", 10);
            CoreAMenu.WaitForLevel();

            Assert.True(File.Exists(Globals.savePath + "town.ghkl"));
            Assert.Equal("Beach", Object.FindObjectOfType<GameLocation>().locationData.name);
            Assert.True(Avatar.player0.gameObject.activeSelf);
            Assert.Equal(new Vector3(10, 0, 10), Avatar.player0.transform.position);
            // The beach has no placed items, so town contents must not carry over.
            Assert.Null(Object.FindObjectOfType<PlaceableItem>());
            Assert.False(Globals.levelManager.transitioning);

            Object.FindObjectOfType<Door>().Enter();
            Host.RunUntil(() => SceneManager.GetActiveScene().name == Scenes.Town, 10);
            CoreAMenu.WaitForLevel();

            Assert.Equal(new Vector3(-4, 0, 1), Avatar.player0.transform.position);
            Assert.Equal(new Vector3(7, 0, 7), Object.FindObjectsOfType<PlaceableItem>().Single().transform.position);
            // Returning to town leaves no previous location recorded on it.
            Assert.Null(a.townLocation.previousLocation);
        }

        [Fact]
        public void ALocationWithoutAudioBanksStillLoads()
        {
            TownWithBeach();
            // Changed after the town loaded but before the door is entered, so the beach loads
            // with no bank list.
            beach.audioBanks = null;
            Object.FindObjectOfType<Door>().Enter();
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "Beach", 10);
            CoreAMenu.WaitForLevel();

            Assert.Equal("Beach", Object.FindObjectOfType<GameLocation>().locationData.name);
            Assert.True(Avatar.player0.gameObject.activeSelf);
            Assert.False(Globals.levelManager.transitioning);
        }
    }
}
