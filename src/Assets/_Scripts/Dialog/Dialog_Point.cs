/*
 * Holds one node of a dialog graph and builds its behaviour from short text strings. AddAction and
 * AddCondition parse colon- and comma-separated strings into DialogAction and DialogCondition
 * objects and append them to the point's lists. nPoints and nAutoPoint keep target ids as raw
 * strings until DialogPack.LinkPoints resolves them, and each action's resultPointStrings, against
 * the full ids the constructor builds. At runtime Validate decides whether the point may be shown
 * for a villager and avatar: it applies a relationship gate first and then the conditions in list
 * order. The constructor must run first because it creates the lists that the parsing and
 * validation code appends to or reads.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Character;

namespace Dallalor.Dialog
{
    public class DialogPoint
    {
        /// <summary>
        /// Passed into the cash action and the cash condition built by AddAction and AddCondition,
        /// so it has to be set before those strings are parsed; the constructor assigns it.
        /// </summary>
        public DialogManager manager;

        /// <summary>
        /// Full key of the point: the constructor stores source, an underscore, then the given id.
        /// DialogPack uses this full value both to reject duplicates and to resolve links, so links
        /// must name the prefixed form.
        /// </summary>
        public string id;
        /// <summary>
        /// Compared by exact, case-sensitive match in isOrigin and isGreeting; requestType reads
        /// the part after the first colon.
        /// </summary>
        public string type;
        /* TYPE:
          request:
            needs additional parameter, currently has:
            ->request:weed
        */

        public bool codeTriggered;
        public bool isFunction;
        public string source;
        public List<string> lines;
        public List<string> requestAdditionalInfoLines;
        public bool isOrigin{ get{ return type == "origin"; } }
        public bool isGreeting{ get{ return type == "greeting"; } }
        /// <summary>
        /// Returns null unless the type contains 'request:', otherwise everything after the first
        /// colon. For 'request:weed', IndexOf gives 7 and Substring(8) yields 'weed'.
        /// </summary>
        public string requestType{ get{ if(type == null || !type.Contains("request:")) return null; return type.Substring(type.IndexOf(":") + 1); } }
        public string _optionTitle;
        public string optionTitle{ get{ if(_optionTitle == null) return null; return _optionTitle;} set{ _optionTitle = value; } }
        public List<DialogCondition> conditions;
        public List<DialogAction> actions;
        public List<DialogPoint> nextPoints;
        public DialogPoint autoNextPoint;

        /// <summary>
        /// Raw target ids as read from data. DialogPack.LinkPoints looks each one up and appends
        /// matches to nextPoints, warning and skipping any id it cannot find, so this array and
        /// nextPoints can differ in length.
        /// </summary>
        public string[] nPoints;
        /// <summary>
        /// Raw id for autoNextPoint; null or empty means no automatic continuation, and LinkPoints
        /// then leaves autoNextPoint unset.
        /// </summary>
        public string nAutoPoint;

        public float cameraDistance;
        public enum PointButtonVisual { Normal, Request, Function }
        public PointButtonVisual buttonVisual;

        public enum UniquePoint { NotUnique, Solo, Multiple, Override }
        public UniquePoint unique;

        //If the point can never be cancelled, but has a choice (like accepting a person asking to give items)
        public bool noCancel;
        //if this is the only point in the conversation, we force its id to be used as a trigger if it's a generated dialog to differentiate it from the intro
        public bool forceID;
        
        //used to ignore relationship condition for quest/story related dialog
        public bool ignoreRelationship;

        //if we've already built the string title from the possible lines
        public bool constructedTitle;

        //Checks if there's conditions to allow display
        public bool Validate(Villager villager, Avatar avatar)
        {
            //GREETING - require a relationship bump to be visible
            if(!isGreeting && !ignoreRelationship)
            {
                // The relationship gate applies only when the point has no relationship condition
                // of its own. The test is an exact type match, so a subclass of
                // DialogConditionRelationship would not count.
                if(conditions.Where(c => c.GetType() == typeof(DialogConditionRelationship)).ToList().Count == 0)
                {
                    // Hidden only when all three hold: the villager does not ignore the check, its
                    // moving status is not DecorationReady, and its relationship level with
                    // 'player' is 0. A normal point on a villager at level 0 is hidden, while the
                    // same point at level 1 moves on to the condition checks.
                    if(!villager.villagerData.ignoreDialogRelationshipCheck && villager.villagerData.status.saveData.movingStatus != VillagerSaveData.MovingStatus.DecorationReady && villager.villagerData.GetRelationshipLevel("player") == 0)
                    {
                        return false;
                    }
                } 
            }

            //If no special conditions, it's all good
            if(conditions.Count == 0)
            {
                // Shortcut for an empty list; the loop below would also return true in that case.
                return true;
            }

            //If default conditions, check each one until we hit one that fails
            foreach(DialogCondition c in conditions)
            {
                // Conditions are checked in list order and the first failure returns at once, so
                // the Check of any later condition is never called.
                if(!c.Check(this, villager, avatar))
                {
                    return false;
                }
            }
            return true;
        }

        //Add an action to the point
        public DialogAction AddAction(string action, string file)
        {
            // The constructor already creates this list; the check keeps AddAction working if
            // actions was set to null afterwards.
            if(actions == null)
            {
                actions = new List<DialogAction>();
            }
            DialogAction newAction = null;


            // The text is comma-separated: the first entry names the action and each later entry
            // is a 'result:target' outcome, so 'end_conversation,success:bye' splits into two
            // entries. Empty entries are dropped, so an empty or all-comma string leaves nothing
            // at index 0 and the switch below throws.
            string[] actionString = action.Split(new char[]{','}, System.StringSplitOptions.RemoveEmptyEntries);

            //Parse the action for any relevant key=value paramaters
            switch(actionString[0])
            {
                //if the user says "come home", takes the player home and moves the npc in
                case "finish_villager_move":
                    newAction = new DialogActionFinishVillagerMove();
                    break;
                case "end_conversation":
                    newAction = new DialogActionEndConversation();
                    break;
                //fire off a generated request          
                case "request_accept":
                    newAction = new DialogActionRequestAccept();
                    break;  
                case "generate_request":
                    newAction = new DialogActionGenerateRequest();
                    break;
                case "set_dialog_request":
                    newAction = new DialogActionSetDialogRequest();
                    break;
                case "set_pending_resident":
                    newAction = new DialogActionMoveIn();
                    break;         
                case "give_wearable":
                    newAction = new DialogActionWearClothing();
                    break;     
                case "flash_backpack":
                    newAction = new DialogActionFlashBackpack();
                    break;
                case "name_input":
                    newAction = new DialogActionNameInput();
                    break;
                case "reward_new_fish":
                    newAction = new DialogActionRewardNewFish();
                    break;
                case "reward_new_bugs":
                    newAction = new DialogActionRewardNewBugs();
                    break;
                case "reward_fish_records":
                    newAction = new DialogActionRewardFishRecords();
                    break;
                case "reward_bug_records":
                    newAction = new DialogActionRewardBugRecords();
                    break;
                case "assign_fishing_challenge":
                    // The challenge actions share classes and differ only by the item type passed
                    // in: fishing names use Item.Type.Fish and bug names use Item.Type.Insect.
                    newAction = new DialogActionAssignChallenge(Item.Type.Fish);
                    break;
                case "accept_fishing_challenge":
                    newAction = new DialogActionAcceptChallenge(Item.Type.Fish);
                    break;
                case "commence_fishing_challenge":
                    newAction = new DialogActionCommenceChallenge(Item.Type.Fish);
                    break;
                case "retry_fishing_challenge":
                    newAction = new DialogActionRetryChallenge(Item.Type.Fish);
                    break;
                case "complete_fishing_challenge":
                    newAction = new DialogActionCompleteChallenge(Item.Type.Fish);
                    break;
                case "assign_bug_challenge":
                    newAction = new DialogActionAssignChallenge(Item.Type.Insect);
                    break;
                case "accept_bug_challenge":
                    newAction = new DialogActionAcceptChallenge(Item.Type.Insect);
                    break;
                case "commence_bug_challenge":
                    newAction = new DialogActionCommenceChallenge(Item.Type.Insect);
                    break;
                case "retry_bug_challenge":
                    newAction = new DialogActionRetryChallenge(Item.Type.Insect);
                    break;
                case "complete_bug_challenge":
                    newAction = new DialogActionCompleteChallenge(Item.Type.Insect);
                    break;
                case "stop_mood":
                    newAction = new DialogActionStopMood();
                    break;
                case "remove_quest_marker":
                    newAction = new DialogActionRemoveQuestMarker();
                    break;
                case "stop_following":
                    newAction = new DialogActionStopFollowing();
                    break;
                case "set_villager_requested_intro_item":
                    newAction = new DialogActionSetIntroItemRequested();
                    break;
                case "increase_relationship":
                    newAction = new DialogActionIncreaseVillagerRelationship();
                    break;
                //add all actions here that don't require an argument
                default:
                    // Unmatched names fall through with newAction still null, which sends them on
                    // to the prefixed-name checks below.
                    break;
            }

            // These forms carry their argument inside the first entry after a colon, so a plain
            // switch cannot match them. They are tested with StartsWith in order, and the first
            // matching prefix wins.
            if(newAction == null)
            {
                //since we only have questname after we split, we also need to do a different check to build
                //the quest
                if(actionString[0].StartsWith("quest:"))
                {
                    // 'quest:harvest:set_stage:2' splits into quest, harvest, set_stage and 2. The
                    // quest name is index 1 and the verb index 2, and set_stage also reads index 3
                    // as the stage. Any other verb leaves newAction null without a warning.
                    string[] questActionSplit = actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries);
                    if(questActionSplit.Length < 3)
                    {
                        WSDebug.LogWarning("Quest action doesn't have enough information. Are you missing the quest name?\nPoint ID: " + id);
                    }
                    else
                    {
                        string questname = questActionSplit[1];
                        string questaction = questActionSplit[2];
                        switch(questaction)
                        {
                            case "complete_stage":
                                newAction = new DialogActionQuest(questname, questaction);
                                break;
                            case "start":
                                newAction = new DialogActionQuest(questname, questaction);
                                break;
                            case "set_stage":
                                newAction = new DialogActionQuest(questname, questaction, questActionSplit[3]);
                                break;
                            default:
                                break;
                        }
                    }
                }

                //BUILDING PLACEMENT CASE
                else if(actionString[0].StartsWith("building_placement:"))
                {
                    // Only the text between the first and second colon is passed on, so
                    // 'event:a:b' would pass 'a'. A prefix with nothing after it has no index 1
                    // once empty entries are removed, and the indexing throws.
                    newAction = new DialogActionBuildingPlacement(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                //SETTING CHANGE CASE  
                else if(actionString[0].StartsWith("set_setting:"))
                {
                    if(!actionString[0].Contains("="))
                    {
                        WSDebug.LogWarning("Trying to set a setting but with no value in " + id);
                    }
                    else
                    {
                        // 'set_setting:music=off' becomes 'music=off' and then the pair music and
                        // off. The check above guarantees an '=', but not text on both sides of
                        // it; with one side missing, queryString[1] does not exist.
                        string[] queryString = actionString[0].Replace("set_setting:", "").Split(new char[]{'='}, System.StringSplitOptions.RemoveEmptyEntries);
                        newAction = new DialogActionSettingChange(queryString[0], queryString[1]);
                    }
                }
                else if(actionString[0].StartsWith("take_cash:"))
                {
                    // The amount is passed as text together with the manager the constructor
                    // received.
                    newAction = new DialogActionTakeCash(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1], manager);
                }

                //EVENT STRING CASE
                else if(actionString[0].StartsWith("event:"))
                {
                    newAction = new DialogActionEvent(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                //ACHIEVEMENT
                else if(actionString[0].StartsWith("give_achievement_reward:"))
                {
                    newAction = new DialogActionAchievementReward(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                //CHARACTER ATTRIBUTES
                else if(actionString[0].StartsWith("lock_character:"))
                {
                    newAction = new DialogActionLockVillager(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else if(actionString[0].StartsWith("set_speaker:"))
                {
                    newAction = new DialogActionSetSpeaker(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else if(actionString[0].StartsWith("unlock_building:"))
                {
                    newAction = new DialogActionUnlockBuilding(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else if(actionString[0].StartsWith("fishing_tournament:"))
                {
                    string[] s = actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries);

                    // Only 'end_event' builds an action here. Any other tournament verb leaves
                    // newAction null and is not reported by the warning branch below.
                    if(s[1] == "end_event")
                        newAction = new DialogActionEndFishingTournament();
                }

                else if(actionString[0].StartsWith("cutscene:"))
                {
                    newAction = new DialogActionCutscene(actionString[0].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else
                { 
                    // Reached only when no switch case and no prefix matched.
                    WSDebug.LogWarning("Couldn't find matching action for: " + actionString[0] + " on point: " + id + " in file: " + source);
                }
            }

            //Add the Action to the point's list
            if(newAction != null)
            {
                // A null action is not stored, but the method still goes on to parse outcomes and
                // returns null to the caller.
                actions.Add(newAction);
            }

            //Parse in the Action Outcomes
            if(actionString.Length > 1)
            {
                //Go through the rest of the strings (the first being the action) to fill in our outcomes
                for(int a = 1; a <= actionString.Length - 1; a++)
                {
                    // Each outcome is 'result:target', so 'success:bye' gives the key 'success'
                    // and the value file plus 'bye'. DialogPack.LinkPoints later parses the key as
                    // a DialogAction.Result, ignoring case, and looks the value up as a full point
                    // id. It resolves only when file plus the name equals an id the constructor
                    // built.
                    string[] outcomes = actionString[a].Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        // Any exception here is caught and logged as an error, so the remaining
                        // outcomes are still parsed. This covers an outcome without a target, a
                        // repeated result key, or a null newAction.
                        newAction.resultPointStrings.Add(outcomes[0], file +  outcomes[1]);
                    }
                    catch
                    {
                        Debug.LogError("Failed to set up action outcomes in point: " + id + " in file: " + source);
                    }
                }
            }

            //If we add an end conversation action, move it to the end so that we can complete any other actions first
            if(actions.Any(a => a.GetType() == typeof(DialogActionEndConversation)))
            {
                // Runs after every add: all end-conversation actions are removed and one fresh
                // instance is appended. The list therefore holds at most one, and it stays last
                // even when other actions are added after it; two calls that each add
                // end_conversation still leave a single entry.
                actions.RemoveAll(a => a.GetType() == typeof(DialogActionEndConversation));
                actions.Add(new DialogActionEndConversation());
            }
            
            return newAction;
        }

        //Add the condition to our Point
        public DialogCondition AddCondition(string setting)
        {
            // Starts as a plain DialogCondition, so an unmatched name or sub-type still ends with
            // a non-null object. That default is what gets appended and returned in those cases.
            DialogCondition newCondition = new DialogCondition();

            // Parts are colon-separated with empty parts removed. queryString[0] picks the family,
            // and most cases read their argument from index 1, which must exist.
            string[] queryString = setting.Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries);
            switch(queryString[0])
            {
                case "location":
                    // Three fixed place names get their own classes. Any other value is treated as
                    // a location name, so 'location:beach' builds DialogConditionLocation with
                    // 'beach'.
                    switch(queryString[1])
                    {
                        case "empty_home":
                            newCondition = new DialogConditionEmptyHome();
                            break;
                        case "villager_home":
                            newCondition = new DialogConditionVillagerHome();
                            break;
                        case "outdoors":
                            newCondition = new DialogConditionOutdoors();
                            break;
                        default:
                            newCondition = new DialogConditionLocation(queryString[1]);
                            break;
                    }
                    break;
                case "inventory":
                    switch(queryString[1])
                    {
                        case "has_wearable":
                            newCondition = new DialogConditionAvatarHasWearable();
                            break;
                        case "has_cash":
                            // For 'inventory:has_cash:500' the amount is '500', taken as text from
                            // index 2 and passed along with the manager.
                            newCondition = new DialogConditionHasCash(queryString[2], manager);
                            break;
                        default:
                            WSDebug.LogWarning("Trying to add a condition but type not found: " + setting + " in " + id);
                            break;
                    }
                    break;
                case "setting":
                    // 'setting:music!=off' strips every '!' to give 'music=off', splits on '='
                    // into music and off, and sets invert because the original text contained
                    // '!='. 'setting:music=off' gives the same pair with invert false.
                    string[] query = queryString[1].Replace("!", "").Split(new char[]{'='}, System.StringSplitOptions.RemoveEmptyEntries);
                    if(query.Length < 2)
                    {
                        Debug.LogError("Setting query with no check in point " + this.id);
                        break;
                    }

                    newCondition = new DialogConditionSetting(query[0], query[1]);
                    (newCondition as DialogConditionSetting).invert = queryString[1].Contains("!=");
                    break;
                case "stat":
                    // Same parsing as the setting case, but it builds a stat check instead.
                    string[] query2 = queryString[1].Replace("!", "").Split(new char[]{'='}, System.StringSplitOptions.RemoveEmptyEntries);
                    if(query2.Length < 2)
                    {
                        Debug.LogError("Stat query with no check in point " + id);
                        break;
                    }
                    newCondition = new DialogConditionStatCheck(query2[0], query2[1]);
                    (newCondition as DialogConditionStatCheck).invert = queryString[1].Contains("!=");
                    break;
                case "villager":
                    // Unknown villager sub-types log nothing and leave the plain default
                    // condition.
                    switch(queryString[1])
                    {
                        case "visiting":
                            newCondition = new DialogConditionVillagerVisiting();
                            break;
                        case "can_move_in":
                            newCondition = new DialogConditionVillagerCanMove();
                            break;
                        case "just_moved_in":
                            newCondition = new DialogConditionVillagerJustMoved();
                            break;
                        case "starting":
                            newCondition = new DialogConditionVillagerStarting();
                            break;
                        case "move_pending":
                            newCondition = new DialogConditionVillagerMovePending();
                            break;
                        case "has_requested_intro_item":
                            newCondition = new DialogConditionVillagerHasRequestedIntroItem();
                            break;
                        default: 
                            break;
                    }
                    break;
                case "villagers_met":
                    // int.Parse throws on a non-numeric value such as 'villagers_met:two', and
                    // this method does not catch that exception.
                    newCondition = new DialogConditionVillagersMet(int.Parse(queryString[1]));
                    break;
                case "quest":
                    // Expects three parts, as in 'quest:harvest:current_stage=3'. The quest name
                    // is index 1, and index 2 splits on '=' into the check and its value. Only
                    // current_stage reads a number, 3 here; the other checks pass -1.
                    string[] questQuery = queryString[2].Split(new char[]{'='}, System.StringSplitOptions.RemoveEmptyEntries);
                    string questName = queryString[1];
                    switch(questQuery[0])
                    {
                        case "can_complete":
                            newCondition = new DialogConditionQuestCheck(DialogConditionQuestCheck.Type.can_complete, questName, -1);
                            break;
                        case "current_stage":
                            newCondition = new DialogConditionQuestCheck(DialogConditionQuestCheck.Type.current_stage, questName, int.Parse(questQuery[1]));
                            break;
                        case "is_complete":
                            newCondition = new DialogConditionQuestCheck(DialogConditionQuestCheck.Type.is_complete, questName, -1);
                            break;
                        case "started":
                            newCondition = new DialogConditionQuestCheck(DialogConditionQuestCheck.Type.started, questName, -1);
                            break;
                        default:
                            break;
                    }
                    break;
                case "weather":
                    // Any '!' characters are removed before the name is passed on.
                    newCondition = new DialogConditionWeather(queryString[1].Replace("!", ""));
                    break;
                case "season":
                    newCondition = new DialogConditionSeason(queryString[1].Replace("!", ""));
                    break;
                case "time":
                    newCondition = new DialogConditionTime(queryString[1]);
                    break;
                case "building_placement":
                    newCondition = new DialogConditionBuildingPlacement(queryString[1]);
                    break;
                case "villager_equipped":
                    newCondition = new DialogConditionVillagerEquipped(queryString[1]);
                    break;
                case "mood":
                    newCondition = new DialogConditionMoodCheck(queryString[1]);
                    break;
                case "day_after_first_house_placed":
                    newCondition = new DialogConditionDayAfterFirstHouse();
                    break;
                case "relationship":
                   {
                        // The comparison symbol doubles as the split character. '>' is tested
                        // before '<' and '=' is the default, so 'relationship:player>2' gives
                        // group player, value 2 and '>'. With '>=' the split happens on '>', and
                        // the value keeps the '=', becoming '=2'.
                        char splitChar = '=';
                        if(queryString[1].Contains(">"))
                            splitChar = '>';
                        else if(queryString[1].Contains("<"))
                            splitChar = '<';
                        string[] relationshipQuery = queryString[1].Split(new char[]{splitChar}, System.StringSplitOptions.RemoveEmptyEntries);
                        string group = relationshipQuery[0];
                        string value = relationshipQuery[1];

                        newCondition = new DialogConditionRelationship(group, value, splitChar);
                    }
                    break;
                case "online":
                    newCondition = new DialogConditionOnline(queryString[1]);
                    break;
                case "wearing":
                    newCondition = new DialogConditionWearing(queryString[1]);
                    break;
                case "equipped":
                    newCondition = new DialogConditionAvatarEquipped(queryString[1]);
                    break;
                case "achieved":
                    newCondition = new DialogConditionAchievement(queryString[1]);
                    break;
                case "achievement_rewarded":
                    newCondition = new DialogConditionAchievementRewarded(queryString[1]);
                    break;
                case "villager_nearby":
                    newCondition = new DialogConditionRequiresVillager(queryString[1]);
                    break;
                case "last_chat":
                    newCondition = new DialogConditionLastChat(queryString[1]);
                    break;
                //FISHING CHALLENGES
                case "caught_new_fish":
                    newCondition = new DialogConditionHasCaughtNewFish();
                    break;
                case "caught_new_bugs":
                    newCondition = new DialogConditionHasCaughtNewBugs();
                    break;
                case "new_fish_records":
                    newCondition = new DialogConditionHasFishSizeRecords();
                    break;
                case "new_bug_records":
                    newCondition = new DialogConditionHasBugSizeRecords();
                    break;
                case "fishing_challenge_available":
                    // Each fish and bug pair shares one class, told apart by Item.Type.
                    newCondition = new DialogConditionChallengeAvailable(Item.Type.Fish);
                    break;
                case "bug_challenge_available":
                    newCondition = new DialogConditionChallengeAvailable(Item.Type.Insect);
                    break;
                case "fishing_challenge_win":
                    newCondition = new DialogConditionChallengeCompleted(Item.Type.Fish);
                    break;
                case "bug_challenge_win":
                    newCondition = new DialogConditionChallengeCompleted(Item.Type.Insect);
                    break;
                case "fishing_challenge_fail":
                    newCondition = new DialogConditionChallengeFailed(Item.Type.Fish);
                    break;
                case "bug_challenge_fail":
                    newCondition = new DialogConditionChallengeFailed(Item.Type.Insect);
                    break;
                
                case "request":
                    newCondition = new DialogConditionRequest(queryString[1]);
                    break;
                //skate
                case "lowest_score":
                    newCondition = new DialogConditionLowestScore(queryString[1]);
                    break; 
                case "score_max":
                    newCondition = new DialogConditionFullScore(queryString[1]);
                    break;

                //surf
                case "locationcontains":
                    newCondition = new DialogConditionLevelContains(queryString[1]);
                    break;
                case "fishing_tournament":
                    newCondition = new DialogConditionFishingTournamentCheck(queryString[1]);
                    break;
                default:
                    // Unknown families only produce a warning; the default condition is still
                    // added below.
                    WSDebug.LogWarning("Adding dialog condition that doesn't have a matching class: " + queryString[0]);
                    break;
            }
            // Appended on every path that does not throw, including the fallbacks. The error
            // breaks in the setting and stat cases also add the plain default condition.
            conditions.Add(newCondition);

            return newCondition;
        }

        public DialogPoint(string id, string source, DialogManager manager)
        {
            // Prefixing with source lets points that share an id in different sources coexist in
            // DialogPack. Source 'town' with id 'hello' gives 'town_hello'.
            this.id = source + "_" + id;
            this.source = source;
            // All lists are created here. AddCondition and Validate use conditions without a null
            // check, so they rely on this constructor having run.
            lines = new List<string>();
            conditions = new List<DialogCondition>();
            actions = new List<DialogAction>();
            nextPoints = new List<DialogPoint>();
            this.manager = manager;
            noCancel = false;
        }
    }
}
