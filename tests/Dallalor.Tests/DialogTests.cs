/*
 * Exercises the dialog system: loading conversation scripts into DialogPoints, linking them within
 * packs, conditions and actions, the choice of points offered to a villager, and full talks driven
 * through the avatar and input. Most tests build a DialogTown, optionally with a callback that
 * changes data or adds resources first and with villager names and spawn positions. They then
 * spawn villagers, start talks, and read back WaitForText, Choices and Choose. Parse feeds a
 * script split on newlines to LoadPointsFromText. Check wraps one condition in a one-point script
 * and validates it. Run steps an action's enumerator to its end.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
    public class DialogTests : GameTest
    {
        [Fact]
        public void V1_TalkToAVillagerAndPickAResponse()
        {
            UnityEngine.Random.InitState(8); // she wanders off as she spawns, to a point 1.4 m under the ground unless her agent keeps to the surface
            var town = new DialogTown(null, ("Aiko", new Vector3(2f, 0f, 0f)));
            VillagerData aiko = town.Villager("Aiko");
            Villager villager = town.Spawned(aiko);
            // Waits for her to start walking and then to stop (limits 600 and 3000) before the
            // avatar is placed, so she is standing still for the talk.
            Assert.True(Host.RunUntil(() => villager.animator.GetAIStateBehaviour() is BehaviourStateAIWalk, 600));
            Assert.True(Host.RunUntil(() => villager.animator.GetAIStateBehaviour() is BehaviourStateAIIdle, 3000));
            // One unit behind her on z with identity rotation puts her straight ahead of the
            // avatar, so she can be highlighted.
            town.avatar.transform.position = new Vector3(villager.transform.position.x, 0f, villager.transform.position.z - 1f);
            town.avatar.transform.rotation = Quaternion.identity;
            Assert.True(Host.RunUntil(() => town.avatar.highlightedObject == villager.gameObject, 10));
            // The interact button is held for one frame and then released.
            town.avatar.rewiredPlayer.SetButton("interact", true);
            Host.Frame();
            town.avatar.rewiredPlayer.SetButton("interact", false);

            Assert.Equal(new[] { "Oh, a new face!", "I don't think we have met." }, town.WaitForText());
            Assert.Equal(new[] { "I just moved here.", "Sorry, I have to go." }, town.Choices);

            // Choosing raises the relationship to 0.3, and closing the talk raises it to 0.6: 0.3
            // per step.
            Assert.Equal(new[] { "Then welcome to town!" }, town.Choose("I just moved here."));
            Assert.Equal(0.3f, aiko.GetRelationshipLevel("player"), 3);
            Assert.Empty(town.Choices);

            town.Continue();
            Assert.False(town.dialog.gameObject.activeSelf);
            Assert.Equal(0.6f, aiko.GetRelationshipLevel("player"), 3);
            // The day number in this town is 3, stored as the last day she was spoken to.
            Assert.Equal(3, aiko.status.saveData.lastDaySpokenTo);
            // After the talk the avatar's current interaction object is the avatar itself.
            Assert.Equal(town.avatar.gameObject, town.avatar.currentInteractObject);
            Assert.True(Host.RunUntil(() => villager.animator.GetAIStateBehaviour() is BehaviourStateAIWalk, 600)); // she walks on after the talk
            Assert.True(Host.RunUntil(() => villager.animator.GetAIStateBehaviour() is BehaviourStateAIIdle, 3000));
            town.avatar.transform.position = new Vector3(villager.transform.position.x, 0f, villager.transform.position.z - 1f);
            town.avatar.transform.rotation = Quaternion.identity;
            Assert.True(Host.RunUntil(() => town.avatar.highlightedObject == villager.gameObject, 10));
            Program.Press("interact");
            Assert.NotEmpty(town.WaitForText()); // a second talk: she stays for it
            // A condition that never holds just lets 120 steps pass before the animator is read.
            Host.RunUntil(() => false, 120);
            Assert.True(villager.animator.GetCurrentAnimatorStateInfo(0).IsName("conversation_idle"));
        }

        [Fact]
        public void V2_ForcedDialogOpensThePointByItsId()
        {
            var town = new DialogTown();
            Villager carpenter = town.Spawned(town.Villager("Carpenter", DialogStyle.Grumpy));

            // Cancel closes the point; opening it again shows the same line, and confirm closes it
            // as well.
            carpenter.StartForcedDialog(town.avatar, "dont_touch");
            Assert.Equal(new[] { "Please don't touch my workbench!" }, town.WaitForText());
            Program.Press("cancel");
            Assert.False(town.dialog.gameObject.activeSelf);
            carpenter.StartForcedDialog(town.avatar, "dont_touch"); // a talk opening with the line shown last goes on
            Assert.Equal(new[] { "Please don't touch my workbench!" }, town.WaitForText());
            Program.Press("confirm");
            Assert.False(town.dialog.gameObject.activeSelf);

            // This id shows nothing here: no dialog is showing after a frame.
            carpenter.StartForcedDialog(town.avatar, "intro_master_0");
            Host.Frame();
            Assert.False(town.Showing);
        }

        [Fact]
        public void V2_AForcedDialogThatShakesTheCameraLeavesItUnderItsZoomer()
        {
            // The callback adds a script resource before the town starts; its one point shakes the
            // camera on its line.
            var town = new DialogTown(a => Host.AddResource("Conversations/English/carpenter_shake", new TextAsset("pack:carpenter\nquake\n{\nforce_id:true\n<?shake>The ground is shaking!\n}")));
            Villager carpenter = town.Spawned(town.Villager("Carpenter", DialogStyle.Grumpy));

            carpenter.StartForcedDialog(town.avatar, "quake");
            Assert.Equal(new[] { "The ground is shaking!" }, town.WaitForText());
            town.Continue();
            Assert.Equal("CameraZoomer", Camera.main.transform.parent.name); // the player's zoom moves the camera again
        }

        [Fact]
        public void V9_TheNameEnteredInTheIntroIsSavedAndSpoken()
        {
            var town = new DialogTown();
            // Entering the izakaya brings up the name input; the wait (limit 600) is for its
            // canvas.
            town.Enter(town.a.izakayaLocation);
            NameInputDialog input = Object.FindObjectOfType<NameInputDialog>();
            GameObject canvas = input.transform.Find("Canvas").gameObject;
            TMP_InputField field = canvas.GetComponentInChildren<TMP_InputField>(true);

            Host.RunUntil(() => canvas.activeSelf, 600);
            // While the input is open, it is the avatar's current interaction.
            Assert.Equal(input.gameObject, town.avatar.currentInteractObject);
            field.text = "Hana";
            Host.Frame();
            Program.Press("confirm");

            Assert.Equal(new[] { "Welcome to the izakaya, Hana!" }, town.WaitForText());
            // Settings are read after ProcessQueue, as SettingAndVillagerActions also does before
            // reading them.
            town.a.playerSettings.ProcessQueue();
            Assert.Equal("Hana", town.a.playerSettings.Get("username"));
            Assert.Equal("Hana", Globals.username);

            town.Continue();
            Transform seat = Object.FindObjectOfType<Izakaya>().transform.Find("Seat");
            // One unit back from the seat on z, facing +z, so interacting picks the seat.
            town.avatar.transform.SetPositionAndRotation(seat.position + Vector3.back, Quaternion.identity);
            Host.Frame();
            Program.Press("interact");
            Host.RunUntil(() => town.dialog.gameObject.activeSelf, 300);
            Assert.Equal(new[] { "Take a seat and rest, the first night is on the house." }, town.WaitForText());
            town.Continue();

            town.Enter(town.a.townLocation); // C9: the intro set visited_izakaya, so the storm does not play again
            Dallalor.Cutscenes.GameIntro intro = Object.FindObjectOfType<Dallalor.Cutscenes.GameIntro>();
            Assert.True(town.avatar.gameObject.activeSelf && !intro.active && !intro.transform.Find("Fades").Find("BlackFade").gameObject.activeSelf);

            town.Enter(town.a.izakayaLocation); // the intro's stage ended: the Master comes from his spawn alone, the clock runs at normal speed
            Assert.Single(Object.FindObjectsOfType<Villager>(), v => v.name == "Master");
            // The minute must change within 400 steps.
            int minute = town.time.GetMinute();
            Assert.True(Host.RunUntil(() => town.time.GetMinute() != minute, 400));
            Assert.Equal(1, CoreAMenu.Town().introQuest.stage); // a fresh run keeps the stage the save holds
        }

        [Fact]
        public void V10_ADialogEventReachesTheSceneObjects()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            VillagerData data = town.Villager("Aiko");
            // The messenger comes from an object named GardenGate and is set up before being
            // switched on; its "open" message activates the Gate object.
            EventMessenger messenger = DialogTown.Off<EventMessenger>("GardenGate");
            messenger.receiverID = "garden_gate";
            GameObject gate = new GameObject("Gate");
            gate.SetActive(false);
            var open = new EventMessenger.MessageEvent { message = "open", unityEvent = new UnityEngine.Events.UnityEvent() };
            open.unityEvent.AddListener(() => gate.SetActive(true));
            // events is set by name through Scenes.Set before the messenger's object is activated.
            Scenes.Set(messenger, "events", new List<EventMessenger.MessageEvent> { open });
            messenger.gameObject.SetActive(true);
            Villager aiko = town.Spawned(data);
            aiko.mood = Emotion.happy;

            aiko.StartForcedDialog(town.avatar, "show_garden");
            Assert.Equal(new[] { "Look at my garden!" }, town.WaitForText());
            // Reaching the point sends open to garden_gate, which activates the gate; the talk
            // also resets her mood from happy to normal.
            Assert.True(gate.activeSelf);
            Assert.Equal(Emotion.normal, aiko.mood);
        }

        /// <summary>
        /// LoadPointsFromText returns null for a broken script, and Parse would throw on it; tests
        /// that expect null call LoadPointsFromText directly.
        /// </summary>
        static List<DialogPoint> Parse(DialogManager manager, string file, string text, out string pack)
        {
            var parsed = manager.LoadPointsFromText(text.Split('\n'), true, file);
            pack = parsed.Item1;
            return parsed.Item2;
        }

        [Fact]
        public void TheScriptParserReadsEachCommandIntoItsPoint()
        {
            var manager = Scenes.Asset<DialogManager>("DialogManager");
            // The file name "shop" prefixes ids and targets. hello becomes shop_hello, "reply,
            // other" becomes shop_reply and shop_other, and auto_to:Reply is lower-cased into
            // shop_reply, while force_id keeps "named" as written. The # line is skipped, and
            // "Time: noon" does not end up among the lines.
            List<DialogPoint> points = Parse(manager, "shop", "pack:Grumpy\n# a comment\nhello\n{\ntype:Origin\nchoice:Hi there\nto:reply, other\nunique:multi\nno_cancel:true\nbutton_visual:request\ncamera_distance:2.5\nif:villagers_met:2\naction:INCREASE_RELATIONSHIP\nFirst line\nTime: noon\n}\nnamed\n{\nforce_id:true\nfunction:true\nauto_to:Reply\nSecond\n}", out string pack);

            Assert.Equal("Grumpy", pack);
            Assert.Equal(2, points.Count);
            DialogPoint hello = points[0];
            Assert.Equal("shop_hello", hello.id);
            Assert.Equal("origin", hello.type);
            Assert.Equal("Hi there", hello.optionTitle);
            Assert.Equal(new[] { "shop_reply", "shop_other" }, hello.nPoints);
            Assert.Equal(DialogPoint.UniquePoint.Multiple, hello.unique);
            Assert.True(hello.noCancel);
            Assert.Equal(DialogPoint.PointButtonVisual.Request, hello.buttonVisual);
            Assert.Equal(2.5f, hello.cameraDistance);
            Assert.IsType<DialogConditionVillagersMet>(Assert.Single(hello.conditions));
            Assert.IsType<DialogActionIncreaseVillagerRelationship>(Assert.Single(hello.actions));
            Assert.Equal(new[] { "First line" }, hello.lines);
            DialogPoint named = points[1];
            Assert.Equal("named", named.id);
            Assert.True(named.isFunction);
            Assert.Equal("shop_reply", named.nAutoPoint);
            Assert.Null(named.optionTitle);
        }

        [Fact]
        public void ABrokenScriptIsRefusedAndPacksLinkWithinTheirFiles()
        {
            var manager = Scenes.Asset<DialogManager>("DialogManager");
            // A choice outside any point and an unclosed brace both give null.
            Assert.Null(manager.LoadPointsFromText(new[] { "choice:orphan" }, true, "bad"));
            Assert.Null(manager.LoadPointsFromText(new[] { "{" }, true, "bad"));

            var pack = new DialogPack();
            // Both files use pack p; "answer" is defined in each and gets separate ids, one_answer
            // and two_answer.
            pack.AddRange(Parse(manager, "one", "pack:p\nask\n{\nto:answer,elsewhere\nQuestion\n}\nanswer\n{\nchoice:Yes\naction:request_accept,succeeded:answer,failed:missing\nAnswer\n}", out _));
            pack.AddRange(Parse(manager, "two", "pack:p\nelsewhere\n{\nchoice:Other file\nThere\n}\nanswer\n{\nDuplicate id in another file\n}", out _));
            pack.LinkPoints();

            Assert.Equal(new[] { "one_ask", "one_answer", "two_elsewhere", "two_answer" }, pack.points.Select(p => p.id));
            DialogPoint ask = pack.points[0];
            // "to:answer,elsewhere" links only one_answer; elsewhere is defined in file two and is
            // not linked from file one.
            Assert.Equal(new[] { "one_answer" }, ask.nextPoints.Select(p => p.id));
            DialogAction accept = pack.points[1].actions[0];
            // succeeded:answer resolves to one_answer itself; failed:missing names no point, so no
            // entry is added for it.
            Assert.Equal(pack.points[1], accept.resultPoints[DialogAction.Result.succeeded]);
            Assert.False(accept.resultPoints.ContainsKey(DialogAction.Result.failed));
        }

        [Fact]
        public void NegatedConditionsAnswerTheOppositeWay()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            town.settings.DoSet("door", "open");
            // With door set to open, a (door=open) holds, b (the same check negated) fails, c
            // (door!=open) fails and d (door!=shut) holds.
            List<DialogPoint> points = Parse(town.manager, "n", "a\n{\nignore_relationship:true\nif:setting:door=open\nA\n}\nb\n{\nignore_relationship:true\n!if:setting:door=open\nB\n}\nc\n{\nignore_relationship:true\nif:setting:door!=open\nC\n}\nd\n{\nignore_relationship:true\nif:setting:door!=shut\nD\n}", out _);

            Assert.Equal(new[] { true, false, false, true }, points.Select(p => p.Validate(aiko, town.avatar)));
        }

        [Fact]
        public void UniqueAndFunctionPointsComeBeforeChatAndTheRelationshipGateHoldsTheRest()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            town.settings.DoSet("builders_hut_complete");
            VillagerData data = town.Villager("Aiko");
            Villager aiko = town.Spawned(data);

            // A stranger is offered only the first meeting.
            Assert.Equal(new[] { "generic_first_meeting" }, town.manager.GetDialogFor(aiko, town.avatar).Select(p => p.id));

            data.IncreaseRelationship("player");
            // One relationship step brings the invite ahead of the hello.
            Assert.Equal(new[] { "generic_invite", "generic_hello" }, town.manager.GetDialogFor(aiko, town.avatar).Select(p => p.id));

            data.status.saveData.movingStatus = VillagerSaveData.MovingStatus.DecorationReady;
            // DecorationReady narrows the offer to the moved-in point alone.
            Assert.Equal(new[] { "generic_moved_in" }, town.manager.GetDialogFor(aiko, town.avatar).Select(p => p.id));

            data.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Done;
            // Once the status is Done and the hour is 15, only the weather point is offered.
            town.time.SetTime(15f);
            Assert.Equal(new[] { "generic_weather" }, town.manager.GetDialogFor(aiko, town.avatar).Select(p => p.id));
        }

        /// <summary>
        /// Each condition goes alone into a one-point script with the relationship gate off, so
        /// only that condition decides Validate.
        /// </summary>
        static List<bool> Check(DialogTown town, Villager v, params string[] conditions)
            => conditions.Select(c => Parse(town.manager, "c", "p\n{\nignore_relationship:true\n" + c + "\nx\n}", out _)[0].Validate(v, town.avatar)).ToList();

        [Fact]
        public void VillagerConditionsAnswerFromTheVillagersState()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            town.settings.DoSet("builders_hut_complete");
            VillagerData data = town.Villager("Aiko");
            Villager aiko = town.Spawned(data);
            // In the fresh state she can move in and it is morning; the other six fail.
            string[] conditions = { "if:villager:can_move_in", "if:villager:move_pending", "if:villager:just_moved_in", "if:relationship:player>0.5", "if:villagers_met:1", "if:mood:happy", "if:last_chat:ever", "if:time:morning" };
            Assert.Equal(new[] { true, false, false, false, false, false, false, true }, Check(town, aiko, conditions));

            // -1 as the last day spoken to still fails last_chat:ever.
            data.status.saveData.lastDaySpokenTo = -1;
            Assert.False(Check(town, aiko, "if:last_chat:ever")[0]);
            // After a home and Pending status, two relationship steps (0.6), a happy mood, a last
            // talk on day 2 and hour 21, move_pending, relationship over 0.5, villagers_met:1,
            // mood and last_chat:ever hold; can_move_in and morning fail, and just_moved_in stays
            // false.
            data.home = "3";
            data.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Pending;
            data.IncreaseRelationship("player");
            data.IncreaseRelationship("player");
            aiko.SetMood(Emotion.happy);
            data.status.saveData.lastDaySpokenTo = 2;
            town.time.SetTime(21f);
            Assert.Equal(new[] { false, true, false, true, true, true, true, false }, Check(town, aiko, conditions));
        }

        /// <summary>
        /// Calls MoveNext until the enumerator ends, with no frame between the steps.
        /// </summary>
        static void Run(DialogAction action, DialogPoint point, DialogUI dialog)
        {
            var steps = action.Perform(point, dialog);
            while (steps.MoveNext()) { }
        }

        [Fact]
        public void SettingAndVillagerActionsChangeTheGameState()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            VillagerData data = town.Villager("Aiko", DialogStyle.Lazy);
            Villager aiko = town.Spawned(data);
            town.dialog.villager = aiko;
            // today gives "3", myself the villager's name "aiko", my_type her dialog style
            // lower-cased "lazy", and unlock_building writes the day "3" to
            // builders_hut_build_start.
            DialogPoint point = Parse(town.manager, "a", "p\n{\naction:set_setting:met_on=today\naction:set_setting:favourite=myself\naction:set_setting:style=my_type\naction:unlock_building:builders_hut\naction:increase_relationship\naction:stop_mood\naction:set_pending_resident\nx\n}", out _)[0];
            // An angry mood for stop_mood to reset to normal.
            aiko.SetMood(Emotion.angry);

            foreach (DialogAction action in point.actions) Run(action, point, town.dialog);
            // Queued setting changes are processed before Get reads them.
            town.settings.ProcessQueue();

            Assert.Equal(new[] { "3", "aiko", "lazy", "3" }, new[] { "met_on", "favourite", "style", "builders_hut_build_start" }.Select(town.settings.Get));
            Assert.Equal(0.3f, data.GetRelationshipLevel("player"), 3);
            Assert.Equal(Emotion.normal, aiko.mood);
            Assert.Equal(VillagerSaveData.MovingStatus.Pending, data.status.saveData.movingStatus);
        }
    

        [Fact]
        public void ARequestIsOfferedAcceptedAndCompletedThroughItsPoints()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            VillagerData data = town.Villager("Aiko");
            data.IncreaseRelationship("player");
            Villager aiko = town.Spawned(data);
            town.dialog.villager = aiko;
            // A pending chair request with no required resource.
            data.request = new RequestCreation { makerCategory = Item.MakerCategory.Chair, variant = "chair", status = RequestStatus.Pending };

            List<DialogPoint> offer = town.manager.GetDialogFor(aiko, town.avatar);
            // The offer comes ahead of the hello, and a second call puts the same point first
            // again.
            Assert.Equal(new[] { "generic_offer_make", "generic_hello" }, offer.Select(p => p.id));
            Assert.Equal(offer[0], town.manager.GetDialogFor(aiko, town.avatar)[0]);
            // Running the offer's actions hands the request to the dialog.
            foreach (DialogAction a in offer[0].actions) Run(a, offer[0], town.dialog);
            Assert.Equal(Item.MakerCategory.Chair, ((RequestCreation)town.dialog.dialogRequest).makerCategory);
            DialogAction accept = offer[0].nextPoints.Single(p => p.id == "generic_accept_request").actions[0];
            // Accepting sets InProgress with start day 3 and leads on to the thanks point.
            Run(accept, offer[0], town.dialog);
            Assert.Equal((RequestStatus.InProgress, 3), (data.request.status, data.request.startDay));
            Assert.Equal("generic_request_thanks", accept.GetNextPoint().id);

            // PlacementComplete makes the completion point first. Its last action succeeds and
            // leads to generic_request_made; running the actions clears the request and adds 0.3
            // to reach 0.6.
            data.request.status = RequestStatus.PlacementComplete;
            DialogPoint complete = town.manager.GetDialogFor(aiko, town.avatar)[0];
            DialogAction done = complete.actions.Last();
            foreach (DialogAction a in complete.actions) Run(a, complete, town.dialog);
            Assert.Equal((DialogAction.Result.succeeded, "generic_request_made"), (done.result, done.GetNextPoint().id));
            Assert.Null(data.request);
            Assert.Equal(0.6f, data.GetRelationshipLevel("player"), 3);
        }

        [Fact]
        public void TwoVillagersAskForAWoodenChairAndEachAcceptanceTellsTheWoodOnce()
        {
            var town = new DialogTown(a => Host.AddResource("Conversations/English/shy_wood", new TextAsset("pack:shy\noffer_wood\n{\ntype:request:chair\nto:take_wood\nCould you make me a chair?\n}\ntake_wood\n{\nchoice:Gladly.\naction:request_accept\nGreat!\n}\nwood_note\n{\ntype:request_creation_resource:wood\nMake it out of wood, please.\n}")),
                ("Aiko", Vector3.right), ("Bento", new Vector3(-1f, 0f, 0f)));
            // Both villagers go through the same offer in turn, and each must hear "Make it out of
            // wood, please." once, right after "Great!".
            foreach (Villager villager in new[] { town.Spawned(town.Villager("Aiko")), town.Spawned(town.Villager("Bento")) })
            {
                villager.villagerData.IncreaseRelationship("player");
                villager.villagerData.request = new RequestCreation { makerCategory = Item.MakerCategory.Chair, variant = "chair", requiredResourceType = Item.ResourceType.Wood, status = RequestStatus.Pending };
                UnityEngine.Random.InitState(1); // draws that pick this pack's offer over the generic one
                town.Talk(villager);
                Assert.Equal(new[] { "Could you make me a chair?" }, town.Choose("I can help you with that"));
                Assert.Equal(new[] { "Great!", "Make it out of wood, please." }, town.Choose("Gladly."));
                town.Continue();
            }
        }

        [Fact]
        public void AVillagerAsksForADeliveryInATalkAndTheRecipientThanksForIt()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right), ("Builder", new Vector3(-1f, 0f, 0f)));
            VillagerData data = town.Villager("Aiko");
            data.IncreaseRelationship("player");
            foreach (VillagerData resident in new[] { data, town.Villager("Builder") })
                (resident.status.saveData.unlocked, resident.status.saveData.movingStatus, resident.status.saveData.home) = (true, VillagerSaveData.MovingStatus.Done, resident.name + "_house");
            Villager aiko = town.Spawned(data);
            town.settings.DoSet("requesting_unlocked");
            UnityEngine.Random.InitState(2);
            // Skips at most 30 days, stopping on the first day that gives Aiko a request; with
            // seed 2 it must be a delivery.
            for (int i = 0; i < 30 && data.request == null; i++) town.time.SkipDays(1);
            var delivery = Assert.IsType<RequestDelivery>(data.request);

            Assert.Equal(new[] { "Hello Player!" }, town.Talk(aiko));
            Assert.Equal(new[] { "Could you take this Bench to Builder for me?" }, town.Choose("I can help you with that"));
            Assert.Equal(new[] { "Leave it to me.", "Not right now." }, town.Choices);
            Assert.Equal(new[] { "Thank you! I'll be waiting." }, town.Choose("Leave it to me."));
            town.Continue();
            // Accepting puts one bench in the player's inventory and the delivery in progress.
            Assert.Equal((RequestStatus.InProgress, 1), (delivery.status, town.a.playerInventory.GetCountByID("bench_01")));
            VillagerData builder = town.Villager("Builder");
            builder.IncreaseRelationship("player"); // the recipient knows the player: a stranger offers no replies
            Assert.Same(delivery, town.requests.GetDeliveryFor(builder));

            // Cash is read before the hand-over so the cash reward can be checked.
            int cash = town.avatar.inventory.GetCash();
            Villager recipient = town.Spawned(builder);
            // One unit short on z, facing +z, so the recipient is highlighted.
            town.avatar.transform.position = recipient.transform.position - Vector3.forward;
            town.avatar.transform.rotation = Quaternion.identity;
            Assert.True(Host.RunUntil(() => town.avatar.highlightedObject == recipient.gameObject, 10));
            Program.Press("interact");
            Assert.Equal(new[] { "Yes?" }, town.WaitForText());
            Assert.Contains("I've delivered it", town.Choices);
            town.Choose("I've delivered it");
            Host.RunUntil(() => Object.FindObjectOfType<Dallalor.Backpack.UI_Backpack>(), 10);
            Host.Frame();
            Program.Press("confirm"); // the bench's slot, selected as the backpack opens
            Assert.Equal(new[] { "Thank you for bringing this!" }, town.WaitForText());
            Assert.Null(data.request);
            Assert.Equal(("bench_01", 1, cash + delivery.cashReward), (delivery.reward, town.a.playerInventory.GetCountByID("bench_01"), town.avatar.inventory.GetCash())); // the bench handed over, one given as the reward
            // The builder, at 0.3 from the earlier step, gains 0.3 on delivery.
            Assert.Equal(0.6f, builder.GetRelationshipLevel("player"), 3);
            Assert.Equal(0.9f, data.GetRelationshipLevel("player"), 3); // the giver's friendship grows too
        }

        [Fact]
        public void QuestConditionsAndActionsFollowTheQuestStage()
        {
            // Stage 0 needs weeded set to "true"; stage 1 has no requirements.
            var weeded = Scenes.Set(Scenes.Set(new Dallalor.Quests.QuestStage()), "settingsRequirements", new List<SettingCheck> { new SettingCheck { setting = "weeded", stringValue = "true" } });
            var garden = Scenes.Asset<Dallalor.Quests.Quest>("Garden", "stages", new List<Dallalor.Quests.QuestStage> { weeded, new Dallalor.Quests.QuestStage() });
            // The quest joins the quest list through the callback before the town starts.
            var town = new DialogTown(a => a.questList.quests.Add(garden), ("Aiko", Vector3.right));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            town.dialog.villager = aiko;
            string[] conditions = { "if:quest:garden:current_stage=0", "if:quest:garden:can_complete", "if:quest:garden:is_complete", "!if:quest:garden:is_complete", "if:quest:garden:started", "!if:quest:garden:started" };
            // At stage 0 without weeded, current_stage=0 holds; it cannot complete, is not
            // complete and counts as not started.
            Assert.Equal(new[] { true, false, false, true, false, true }, Check(town, aiko, conditions));
            aiko.StartForcedDialog(town.avatar, "weeding_done");
            Assert.Equal(new[] { "There are still weeds everywhere." }, town.WaitForText());
            town.Continue();
            // The dialog ran, but the stage stayed at 0 since its requirement failed.
            Assert.Equal(0, garden.stage);

            town.settings.DoSet("weeded");
            // With weeded set, can_complete holds, and weeding_done now moves the quest to stage
            // 1.
            Assert.Equal(new[] { true, true, false, true, false, true }, Check(town, aiko, conditions));
            aiko.StartForcedDialog(town.avatar, "weeding_done");
            Assert.True(Host.RunUntil(() => garden.stage == 1, 60));
            Assert.Equal(new[] { "Thank you, the garden looks lovely!" }, town.WaitForText());

            DialogPoint finish = Parse(town.manager, "q", "p\n{\naction:quest:garden:set_stage:2\nx\n}", out _)[0];
            Run(finish.actions[0], finish, town.dialog);
            // set_stage:2 makes the quest complete and started, so current_stage=0 and
            // can_complete fail.
            Assert.Equal(new[] { false, false, true, false, true, false }, Check(town, aiko, conditions));
        }

        [Fact]
        public void ADialogCanHandTheWordToAnotherVillagerLockHimAndTakeCash()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right), ("Bento", new Vector3(-1f, 0f, 0f)));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            Villager bento = town.Spawned(town.Villager("Bento"));
            // 20 cash is added so the five-coin tea can be paid.
            town.avatar.inventory.Add("ResourceCash", 20);
            int cash = town.avatar.inventory.GetCash();

            aiko.StartForcedDialog(town.avatar, "meet_bento");
            // The point passes the word to Bento: his line shows, 5 cash is taken, and he is
            // locked as the talk's receiver until it ends.
            Assert.Equal(new[] { "Bento here. That will be five coins for the tea." }, town.WaitForText());
            Assert.Equal(cash - 5, town.avatar.inventory.GetCash());
            Assert.True(bento.conversationLocked);
            Assert.Equal(new[] { bento }, town.dialog.lockedCharacters);
            Assert.Equal(bento, Object.FindObjectOfType<VillagerConversation>().receiver);
            town.Continue();
            Assert.False(bento.conversationLocked);
        }

        [Fact]
        public void TalkingToAVillagerInAChatEndsTheChatAndHerPartnerTakesUpHisRodAgain()
        {
            // The callback makes both always carry a fishing rod, so the rods show who is
            // chatting.
            var town = new DialogTown(a => a.villagers.FindAll(v => v.name == "Aiko" || v.name == "Bento").ForEach(v => v.alwaysEquipFishingRod = true), ("Aiko", new Vector3(2f, 0f, 0f)), ("Bento", new Vector3(3f, 0f, 0f)));
            VillagerData aikoData = town.Villager("Aiko"), bentoData = town.Villager("Bento");
            Villager aiko = town.Spawned(aikoData), bento = town.Spawned(bentoData);
            // Searches inactive children too, since a put-away rod is inactive.
            GameObject Rod(Villager v) => v.GetComponentsInChildren<Transform>(true).First(t => t.name.StartsWith("VillagerFishingRod")).gameObject;

            // Aiko goes to Bento; the wait (limit 600) lasts until their chat starts.
            aiko.GoInteractWith(bento.gameObject);
            Assert.True(Host.RunUntil(() => Object.FindObjectOfType<VillagerConversation>(), 600));
            VillagerConversation chat = Object.FindObjectOfType<VillagerConversation>();
            Host.Frame();
            Assert.False(Rod(aiko).activeSelf || Rod(bento).activeSelf); // both put their rods away to chat

            // Talking to Aiko destroys the chat object; Bento takes up his rod again while Aiko's
            // stays away.
            Assert.NotEmpty(town.Talk(aiko));
            Assert.False(chat);
            Assert.True(Rod(bento).activeSelf);
            Assert.False(Rod(aiko).activeSelf); // she talks to the player with her hands free
        }

        [Fact]
        public void NegatedWorldConditionsAnswerTheOppositeWay()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right), ("Bento", new Vector3(2f, 0f, -4f)));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            town.Spawned(town.Villager("Bento"));
            string[] conditions = { "if:time:morning", "!if:time:morning", "if:villager_nearby:bento", "!if:villager_nearby:bento", "!if:villager_nearby:nobody", "if:online:town_registered", "!if:online:town_registered" };
            // An empty townID counts as not registered.
            Globals.townID = "";
            Assert.Equal(new[] { true, false, true, false, true, false, true }, Check(town, aiko, conditions));
            // Hour 21 and the avatar at x 20 flip morning and villager_nearby:bento; a townID
            // makes the town registered, and nobody stays not nearby.
            town.time.SetTime(21f);
            town.avatar.transform.position = new Vector3(20f, 0f, 0f);
            Globals.townID = "town-1";
            Assert.Equal(new[] { false, true, false, true, true, true, false }, Check(town, aiko, conditions));
            // Globals is static, so townID is emptied again for later tests.
            Globals.townID = "";
        }
    }
}
