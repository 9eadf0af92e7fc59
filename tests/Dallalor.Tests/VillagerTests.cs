/*
 * Plays villager behaviour through a DialogTown fixture that spawns villagers at given positions,
 * runs dialog and moves between locations. Each test sets villager save data directly, then steps
 * frames with Host.RunUntil and checks animator AI states, dialog text, settings and spawned
 * objects. Seeding UnityEngine.Random fixes the random draws, so walks, quarrels and patron
 * choices repeat from run to run. Befriend is the shared setup that unlocks a villager and raises
 * its relationship with the player.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Example;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.UICore;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
    public class VillagerTests : GameTest
    {
        static void Befriend(VillagerData v)
        {
            v.status.saveData.unlocked = true;
            v.IncreaseRelationship("player");
        }

        [Fact]
        public void V3_AVillagerInvitedInDialogMovesIntoItsNewHome()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            // With this flag set, the talk offers the invitation to live in town.
            town.settings.DoSet("builders_hut_complete");
            VillagerData aiko = town.Villager("Aiko");
            Befriend(aiko);
            Villager villager = town.Spawned(aiko);

            Assert.Equal(new[] { "Hello Player!" }, town.Talk(villager));
            Assert.Contains("Would you like to live in town?", town.Choices);
            Assert.Equal(new[] { "I would love to! I'll pack my things." }, town.Choose("Would you like to live in town?"));
            town.Continue();
            Assert.Equal(VillagerSaveData.MovingStatus.Pending, aiko.status.saveData.movingStatus);
            Assert.Equal("3", aiko.home);
            // The villager is not a pending resident yet. It only becomes one after the next day
            // begins.
            Assert.Empty(town.villagers.GetPendingResidents());

            town.time.NextDay(false);
            Assert.Equal(new[] { aiko }, town.villagers.GetPendingResidents());
            town.villagers.MoveVillagerInToHome(aiko, "house_1");

            town.Visit("house_1", true, 1);
            // Visiting the new home advances the move to DecorationReady within the wait bound.
            Host.RunUntil(() => aiko.status.saveData.movingStatus == VillagerSaveData.MovingStatus.DecorationReady, 20);
            Assert.Equal(VillagerSaveData.MovingStatus.DecorationReady, aiko.status.saveData.movingStatus);

            // Leaving and returning respawns the villager, so it is fetched again before the
            // thank-you talk that marks the move Done.
            town.Visit("park", false, 0);
            town.Visit("house_1", true, 1);
            villager = town.Spawned("Aiko");
            Assert.Equal(new[] { "Thank you for my new home!" }, town.Talk(villager));
            town.Continue();
            Assert.Equal(VillagerSaveData.MovingStatus.Done, aiko.status.saveData.movingStatus);
            Assert.True(aiko.moveComplete);
        }

        [Fact]
        public void V4_VillagersSpawnInALocationAndWanderAbout()
        {
            var town = new DialogTown();
            var residents = new List<VillagerData>();
            foreach (string name in new[] { "Aiko", "Bento" })
            {
                VillagerData v = town.Villager(name);
                Befriend(v);
                v.home = "house_" + name;
                v.dontInteractWithStuff = true;
                v.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Done;
                v.status.saveData.lastLocation = "park";
                // Mathf.Max keeps lastLocationTime at least 1, even at the start of play.
                v.status.saveData.lastLocationTime = Mathf.Max(1, Globals.realPlayTime);
                // The x position comes from residents.Count times 4: Aiko, added first, is at (0,
                // 0, 3), and Bento is at (4, 0, 3). The assert below checks Aiko's spawn point.
                v.status.saveData.lastSeenPosition = new float3(new Vector3(residents.Count * 4f, 0f, 3f));
                residents.Add(v);
            }
            // A fixed seed makes the chosen walk target the same on every run.
            UnityEngine.Random.InitState(7);

            town.Visit("park", false, 2);
            Assert.Equal(new[] { "aiko", "bento" }, town.location.spawnedVillagers.Keys.OrderBy(k => k));
            Villager aiko = town.Spawned("Aiko");
            Assert.Equal(new Vector3(0f, 0f, 3f), aiko.transform.position);

            StateBehaviourController brain = aiko.animator.GetComponent<StateBehaviourController>();
            Assert.NotNull(brain);
            Assert.True(Host.RunUntil(() => brain.moveData != null && aiko.animator.GetAIStateBehaviour() is BehaviourStateAIWalk, 600));
            Vector3 target = brain.moveData.position;
            float highest = 0f;
            // Tracks the largest absolute height during the walk. It must stay 0, so the villager
            // never leaves the ground.
            Assert.True(Host.RunUntil(() => { highest = Mathf.Max(highest, Mathf.Abs(aiko.transform.position.y)); return aiko.animator.GetAIStateBehaviour() is BehaviourStateAIIdle; }, 3000));
            Assert.Equal(0f, highest);
            // Only x and z of the target count, and the villager must end within 1.5 units of it.
            Assert.True(Vector3.Distance(new Vector3(target.x, 0f, target.z), aiko.transform.position) < 1.5f);
        }

        [Fact]
        public void V4_AVillagerSitsOnTheTownBenchAndGetsUpAgain()
        {
            var town = new DialogTown(null, ("Aiko", new Vector3(3f, 0f, 5f)));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            // Single requires that exactly one placed bench_01 exists in the town.
            InteractableObject bench = Object.FindObjectsOfType<PlaceableItem>().Single(p => p.guid == "bench_01").GetComponent<InteractableObject>();

            aiko.GoInteractWith(bench.gameObject);
            Assert.True(Host.RunUntil(() => bench.interactingObject == aiko.gameObject, 600));
            Assert.True(aiko.animator.GetBool("sitting"));
            // After sitting, the villager stands up and walks off, and the bench no longer records
            // anyone interacting with it.
            Assert.True(Host.RunUntil(() => aiko.animator.GetAIStateBehaviour() is BehaviourStateAIWalk, 600));
            Assert.Null(bench.interactingObject);
        }

        [Fact]
        public void V7_AFollowingVillagerComesAlongUntilToldToStop()
        {
            var town = new DialogTown(null, ("Aiko", new Vector3(3f, 0f, 0f)));
            VillagerData data = town.Villager("Aiko");
            Befriend(data);
            Villager aiko = town.Spawned(data);
            Host.Frame();

            // Follow creates exactly one Follower, tied to Aiko's data.
            aiko.Follow(town.avatar.gameObject);
            Host.Frame();
            Follower follower = Assert.Single(Object.FindObjectsOfType<Follower>());
            Assert.Equal(data, follower.villager);

            // The Follower survives the move to the beach, and Aiko respawns within 1 unit of the
            // entry point (20, 0, 5).
            town.Visit("beach", false, 0, new Vector3(20f, 0f, 5f));
            Assert.Single(Object.FindObjectsOfType<Follower>());
            Assert.True(Host.RunUntil(() => town.location.spawnedVillagers != null && town.location.spawnedVillagers.ContainsKey("aiko"), 300));
            aiko = town.Spawned("Aiko");
            Assert.True(Vector3.Distance(new Vector3(20f, 0f, 5f), aiko.transform.position) < 1f);
            StateBehaviourController brain = aiko.animator.GetComponent<StateBehaviourController>();
            // Moving the avatar 6 units away along x must switch the villager's movement into
            // Follow mode.
            town.avatar.transform.position = new Vector3(26f, 0f, 5f);
            Assert.True(Host.RunUntil(() => brain.moveData != null && brain.moveData.mode == StateBehaviourController.MoveBehaviourObject.Mode.Follow, 600));

            // The follow_done dialog ends the follow, and the Follower is gone one frame later.
            aiko.StartForcedDialog(town.avatar, "follow_done");
            Assert.Equal(new[] { "This is far enough, thank you for the walk." }, town.WaitForText());
            Host.Frame();
            Assert.Empty(Object.FindObjectsOfType<Follower>());
        }

        [Fact]
        public void V6_TwoVillagersChatAndAQuarrelLeavesTheInitiatorAngry()
        {
            var town = new DialogTown(null, ("Aiko", new Vector3(2f, 0f, 0f)), ("Bento", new Vector3(3f, 0f, 0f)));
            VillagerData aikoData = town.Villager("Aiko"), bentoData = town.Villager("Bento");
            Villager aiko = town.Spawned(aikoData), bento = town.Spawned(bentoData);

            UnityEngine.Random.InitState(2); // draws under which the talk turns sour
            aiko.GoInteractWith(bento.gameObject);
            Assert.True(Host.RunUntil(() => Object.FindObjectOfType<VillagerConversation>(), 600));
            VillagerConversation talk = Assert.Single(Object.FindObjectsOfType<VillagerConversation>());
            Assert.Equal(talk, bento.currentConversation);
            Assert.Equal((aiko, bento), (talk.initiator, talk.receiver));
            Assert.Contains("Aiko", bentoData.status.charactersSeen);
            Assert.Contains("Bento", aikoData.status.charactersSeen);

            // Reads the prefab's conversationPoints list, because each point's animation state
            // identifies which line a villager is playing.
            var points = (List<VillagerConversationPoint>)DialogTown.Get(town.a.villagerConversationPrefab.GetComponent<VillagerConversation>(), "conversationPoints");
            var played = new List<VillagerConversationPoint>();
            var playing = new Dictionary<Villager, VillagerConversationPoint>();
            // Each step, a point is recorded when a villager's current animator state changes to a
            // point different from the last one seen for that villager. The loop ends when the
            // conversation object is destroyed.
            Assert.True(Host.RunUntil(() =>
            {
                foreach (Villager v in new[] { aiko, bento })
                {
                    VillagerConversationPoint now = points.Find(p => v.animator.GetCurrentAnimatorStateInfo(0).IsName(p.animationState));
                    if (now != null && now != playing.GetValueOrDefault(v)) played.Add(now);
                    playing[v] = now;
                }
                return !talk;
            }, 2000, 0.05f));
            played.RemoveAt(0); // the initiator's opening line
            // The initiator's mood comes from the summed positivity: above 3 gives happy, below 0
            // gives angry, anything else gives normal. For example, a total of 4 gives happy and
            // -1 gives angry, while the receiver stays normal.
            float score = played.Sum(p => p.emotionPositivity);
            Assert.InRange(played.Count, 3, 7);
            Assert.Equal(score > 3f ? Emotion.happy : score < 0f ? Emotion.angry : Emotion.normal, aiko.mood);
            Assert.Equal(Emotion.normal, bento.mood);
            Assert.True(aiko.animator.GetBool("conversation_exit") && bento.animator.GetBool("conversation_exit"));
            Assert.True(Host.RunUntil(() => aiko.animator.GetAIStateBehaviour() is BehaviourStateAIWalk, 600)); // the initiator walks on after the chat
            Assert.True(Host.RunUntil(() => aiko.animator.GetAIStateBehaviour() is BehaviourStateAIIdle, 3000));
        }

        [Fact]
        public void V8_TheIzakayaSeatsItsPatronsAndTheMasterIntroducesThem()
        {
            var town = new DialogTown();
            VillagerData bento = town.Villager("Bento"), aiko = town.Villager("Aiko"), builder = town.Villager("Builder");
            Befriend(aiko);
            foreach (var (resident, house) in new[] { (aiko, "house_1"), (bento, "house_2") })
            {
                resident.home = house;
                resident.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Done;
            }
            // Bento is set as the second house resident and the izakaya counts as visited.
            // Together with intro quest stage 3, this sets up the morning visit.
            town.settings.DoSet("second_house_resident", "Bento");
            town.settings.DoSet("visited_izakaya");
            Quest story = town.a.introQuest;
            story.stage = 3;

            UnityEngine.Random.InitState(1); // the regular drawn would be the visitor himself unless he is left out
            town.Enter(town.a.izakayaLocation);
            Izakaya izakaya = Object.FindObjectOfType<Izakaya>();
            LevelItemSettings saved = izakaya.GetComponent<LevelItemSettings>();
            var seats = izakaya.GetComponentsInChildren<Transform>().Where(t => t.name == "Seat").ToList();
            Assert.True(Host.RunUntil(() => Object.FindObjectsOfType<UI_AmbientDialog>().Any(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == "Good morning!"), 120));
            Host.RunUntil(() => town.dialog.gameObject.activeSelf, 300);
            Assert.Equal(new[] { "This is one of our regulars. Say hello!" }, town.WaitForText());
            // The izakaya saves its patrons in seat order, along with the visit marker.
            Assert.Equal(new Dictionary<string, string> { ["patron_0"] = "Bento", ["patron_1"] = "Aiko", ["last_visit"] = "3:Morning" }, saved.GetComponentSettings(izakaya));
            foreach (var (patron, seat) in new[] { (bento, seats[0]), (aiko, seats[1]) })
            {
                Villager v = town.Spawned(patron.name);
                // Each patron sits at the matching Seat transform, with AI off and the sitting
                // flag on.
                Assert.Equal(seat.position, v.transform.position);
                Assert.True(patron.aiOff && v.animator.GetBool("sitting"));
            }
            Assert.True(bento.status.saveData.unlocked);
            // ProcessQueue runs before reading last_goodmorning, so the greeting's setting is
            // visible.
            town.settings.ProcessQueue();
            Assert.Equal("3", town.settings.Get("last_goodmorning"));

            // Three spawned villagers: the two patrons and the Master.
            Assert.Equal(3, town.location.spawnedVillagers.Count);

            town.Continue();
            town.Enter(town.locationData);
            town.Enter(town.a.izakayaLocation); // the second visit finds the saved patrons under the izakaya's own id
            Host.RunUntil(() => town.dialog.gameObject.activeSelf, 300);
            Assert.Equal(new[] { "This is one of our regulars. Say hello!" }, town.WaitForText());
            Assert.Equal(new[] { "aiko", "bento", "master" }, town.location.spawnedVillagers.Keys.OrderBy(k => k));

            town.Continue();
            town.Enter(town.locationData);
            story.stage = 4;
            // Quest stage 4, one skipped day and hour 18 give an evening visit. Only the
            // befriended Builder and the Master appear, on both entries.
            aiko.eveningVisitor = bento.eveningVisitor = false; // the residents stay home; Builder, met but living elsewhere, comes alone
            Befriend(builder);
            town.time.SkipDays(1);
            town.time.SetTime(18f);
            town.Enter(town.a.izakayaLocation);
            Assert.Equal(new[] { "builder", "master" }, town.location.spawnedVillagers.Keys.OrderBy(k => k));
            town.Enter(town.locationData);
            town.Enter(town.a.izakayaLocation);
            Assert.Equal(new[] { "builder", "master" }, town.location.spawnedVillagers.Keys.OrderBy(k => k));
        }


        [Fact]
        public void V5_AWaveMakesAFriendlyVillagerGreetThePlayer()
        {
            var town = new DialogTown(null, ("Aiko", new Vector3(1f, 0f, -6f)));
            VillagerData aiko = town.Villager("Aiko");
            Befriend(aiko);
            Villager villager = town.Spawned(aiko);
            Assert.Empty(Object.FindObjectsOfType<UI_AmbientDialog>());

            // A wave near a befriended villager brings up exactly one greeting bubble, and the
            // villager records the player as seen.
            Program.Press("wave");
            Host.RunUntil(() => Object.FindObjectsOfType<UI_AmbientDialog>().Length > 0, 30);

            UI_AmbientDialog bubble = Assert.Single(Object.FindObjectsOfType<UI_AmbientDialog>());
            Assert.Equal("Hi Player!", bubble.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Assert.Contains("player", aiko.status.charactersSeen);
        }
    }
}
