/*
 * Loads every conversation text asset from the Conversations/English resources folder, parses each
 * into dialog points grouped by named pack, and then decides what a villager says when the player
 * talks to them. Load must run before any query method, since they all read _dialogPacks, which
 * Load rebuilds. Each query builds its candidates from the villager's dialog style pack, the pack
 * named after the villager and, for most queries, the generic pack. GetDialogFor picks by
 * priority: unique points that are not code triggered, then a list of request completions, a
 * request offer and function points capped with a greeting, and otherwise a random origin point.
 * GetRandomDialog keeps per-villager history, keyed by villager name, to avoid instant repeats and
 * to answer with a busy line after rapid repeated talking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dallalor.Core.DataObjects;
using Dallalor.Quests;
using UnityEngine;
using Dallalor.Player;
using Dallalor.Core;
using Dallalor.Character;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Created as an asset from the Create menu; one instance holds all loaded packs and the
    /// per-villager talk history used by the selection methods.
    /// </summary>
    [CreateAssetMenu(fileName = "DialogManager", menuName = "Lansanor/Dialog/Dialog Manager", order = 1)]
    public class DialogManager : ScriptableObject
    {
        /// <summary>
        /// Filled only by Load; Unity does not serialize Dictionary fields, so it stays empty until
        /// Load runs.
        /// </summary>
        [HideInInspector]
        public Dictionary<string, DialogPack> _dialogPacks;
        public Dallalor.Core.DataObjects.SettingsList instanceSettings;

        /// <summary>
        /// Asked by GetCompleteableRequests for a delivery aimed at a villager, which is looked up
        /// separately from the villager's own request.
        /// </summary>
        public RequestManager requestManager;
        public VillagerManager villagerManager;
        public QuestList questList;
        public WorldTime worldTime;
        public CollectionSave collectionSave;
        public GameObject customizeItem;

        public bool Load()
        {
            // Replaces the pack map outright, so calling Load again drops all previously parsed
            // points instead of merging with them.
            _dialogPacks = new Dictionary<string, DialogPack>();

            // The histories hold DialogPoint instances from the old packs; clearing them stops
            // GetRandomDialog from comparing against points that no longer exist in any pack.
            previousDialogUsed.Clear();
            recentTalkTimes.Clear();

            string folder = "Conversations/English";
            List<UnityEngine.Object> conversations = new List<UnityEngine.Object>();

            // LoadAll returns every TextAsset under this Resources path, so the folder name fixes
            // English as the only language loaded here.
            UnityEngine.Object[] loaded = Resources.LoadAll(folder, typeof(TextAsset));
            conversations.AddRange(loaded);

            // With no files there is nothing to parse, and the failure is reported through the
            // return value as well as the log.
            if (conversations.Count == 0)
            {
                Debug.LogError("Loading Dialog failed");
                return false;
            }

            //Load files
            foreach (TextAsset asset in conversations)
            {
                // Carriage returns and tabs are removed and every run of four spaces is deleted,
                // so indentation in steps of four disappears and prefix checks like # or { see the
                // first real character. Example: '        {' becomes '{', while a brace indented
                // by two spaces keeps them and is not seen as a brace. Four spaces in a row inside
                // spoken text are deleted too.
                string[] lines = asset.text.Replace("\r", "").Replace("\t", "").Replace("    ", "").Split('\n');
                         
                // The asset name is passed so ids in to, auto_to and action lines get that file's
                // prefix.
                Tuple<string, List<DialogPoint>> points = LoadPointsFromText(lines, true, asset.name);

                // One malformed file aborts the whole load and returns false; packs filled from
                // earlier files stay in the dictionary.
                if (points == null)
                {
                    return false;
                }

                // Several files may declare the same pack; their points are merged into one
                // DialogPack keyed by that name.
                if (!_dialogPacks.ContainsKey(points.Item1))
                {
                    _dialogPacks.Add(points.Item1, new DialogPack());
                }

                _dialogPacks[points.Item1].AddRange(points.Item2);
            }


            //Link all the dialog points
            foreach (KeyValuePair<string, DialogPack> pack in _dialogPacks)
            {
                // Linking happens once per pack after every file is added, so it sees all points
                // merged into that pack from any file.
                pack.Value.LinkPoints();
            }

            // Editor-only check that warns, without failing the load, when a point id occurs
            // within its source name, compared case-insensitively. Example: a point 'chat' whose
            // source is 'bob_chat' triggers the warning.
            if (Application.isEditor)
            {
                foreach (KeyValuePair<string, DialogPack> pack in _dialogPacks)
                {
                    foreach (DialogPoint point in pack.Value.points)
                    {
                        if (point.source.ToLower().Contains(point.id.ToLower()))
                        {
                            Debug.LogWarning("Point: " + point.id + " in file: " + point.source + " has id that will cause issues");
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Parses one file's lines into dialog points and returns them with the pack name they
        /// belong to, or null after logging an error when a command, { or } appears with no point
        /// open. A point starts with a plain line that becomes its id, collects text and command
        /// lines, and is stored when a } line closes it; a point still open at the end of the lines
        /// is not returned.
        /// </summary>
        public Tuple<string, List<DialogPoint>> LoadPointsFromText(string[] lines, bool prefixFileName, string fileName = "")
        {
            List<DialogPoint> points = new List<DialogPoint>();

            // Advances only for lines that reach the end of the loop body, so comment, empty, pack
            // and brace lines do not move the position shown in error logs.
            int lineNo = 0;

            // Read once when returning, so only the last pack line of a file counts and all points
            // of that file go to one pack.
            string currPack = "default";

            // Example: fileName 'greetings' with prefixing on gives 'greetings_'; with prefixing
            // off the prefix is empty and ids are used as written.
            string filePrefix = (prefixFileName ? fileName + "_" : "");

            DialogPoint thisPoint = null;

            foreach (string line in lines)
            {
                //Ignore comments
                if (line.StartsWith("#"))
                {
                    continue;
                }

                //Ignore empty lines
                if (line == "")
                {
                    continue;
                }

                // The ! flag only changes if lines, where it sets the condition's invert flag;
                // other commands just skip the character.
                bool commandInvert = false;

                if (line.StartsWith("!"))
                {
                    commandInvert = true;
                }

                // Any line containing a colon is handled as a command split at its first colon, so
                // spoken text cannot hold a colon without being read as a command.
                int firstColon = line.IndexOf(":");

                //"Commands"
                if (firstColon != -1)
                {
                    // Skips the ! when cutting out the command name. Example: '!if:has_item' gives
                    // offset 1 and command 'if'.
                    int offset = (commandInvert ? 1 : 0);
                    //Get command string
                    string command = line.Substring(offset, (firstColon - offset));

                    // A pack line may appear before any point is opened, which is why it is
                    // handled ahead of the null check below.
                    if (command == "pack")
                    {
                        currPack = line.Substring(firstColon + 1);
                        continue;
                    }

                    if (thisPoint == null)
                    {
                        Debug.LogError("Ah! trying to add info to a conversation point when it hasn't been defined! In: " + fileName + ". Around line: " + lineNo);
                        return null;
                    }

                    //Command
                    switch (command)
                    {
                        case "choice":
                            thisPoint.optionTitle = line.Substring(firstColon + 1);
                            break;
                        case "to":
                            // Spaces are removed, empty entries dropped and each target prefixed.
                            // Example: 'to: a, b' in file 'intro' gives nPoints 'intro_a' and
                            // 'intro_b'.
                            string[] lTo = line.Substring(firstColon + 1).Replace(" ", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            thisPoint.nPoints = new string[lTo.Length];
                            for (int i = 0; i < lTo.Length; i++)
                            {
                                thisPoint.nPoints[i] = filePrefix + lTo[i]; //Add file name prefix. Will be ignored later if needed
                            }
                            break;
                        case "auto_to":
                            // The target is chosen at random once, during loading, and lowercased,
                            // so the point keeps that single destination until the next Load; the
                            // list needs at least one entry to have an index 0.
                            string[] autoGo = line.Substring(firstColon + 1).ToLowerInvariant().Replace(" ", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            thisPoint.nAutoPoint = filePrefix + autoGo[UnityEngine.Random.Range(0, autoGo.Length)];
                            break;
                        case "camera_distance":
                            // Invariant culture makes '1.5' parse the same on every system locale;
                            // text that is not a number throws out of Load.
                            thisPoint.cameraDistance = float.Parse(line.Substring(firstColon + 1), CultureInfo.InvariantCulture);
                            break;
                        // Accepted and ignored, so files using it load without the unknown-command
                        // warning.
                        case "anim_state":
                            break;
                        case "type":
                            // Stored lowercased; selection methods look points up by exact type
                            // strings such as convo_done, ambient_greeting or the request_ names
                            // built below.
                            thisPoint.type = line.Substring(firstColon + 1).ToLowerInvariant();
                            break;
                        case "ignore_relationship":
                            thisPoint.ignoreRelationship = true;
                            break;
                        case "if":
                            // AddCondition's return value is used for its invert flag; |= only
                            // ever sets it, so '!if:x' yields an inverted condition and 'if:x'
                            // leaves the flag as AddCondition made it.
                            thisPoint.AddCondition(line.Substring(firstColon + 1).ToLowerInvariant()).invert |= commandInvert;
                            break;
                        case "action":
                            string action = line.Substring(firstColon + 1).ToLowerInvariant();
                            thisPoint.AddAction(action, filePrefix);
                            break;
                        case "function":
                            // Only the exact text 'true' turns on this flag, and the same holds
                            // for code_triggered, no_cancel and force_id; any other value,
                            // including 'True', sets false.
                            thisPoint.isFunction = line.Substring(firstColon + 1) == "true";
                            break;
                        case "unique":
                            // Recognises true, multi and override; any other value leaves unique
                            // as it was.
                            switch (line.Substring(firstColon + 1))
                            {
                                case "true":
                                    thisPoint.unique = DialogPoint.UniquePoint.Solo;
                                    break;
                                case "multi":
                                    thisPoint.unique = DialogPoint.UniquePoint.Multiple;
                                    break;
                                case "override":
                                    thisPoint.unique = DialogPoint.UniquePoint.Override;
                                    break;
                            }
                            break;
                        case "code_triggered":
                            thisPoint.codeTriggered = line.Substring(firstColon + 1) == "true";
                            break;
                        case "no_cancel":
                            thisPoint.noCancel = line.Substring(firstColon + 1) == "true";
                            break;
                        case "force_id":
                            thisPoint.forceID = line.Substring(firstColon + 1) == "true";
                            break;
                        case "button_visual":
                            // Parsed case-insensitively by enum name; a name matching no
                            // PointButtonVisual member makes Enum.Parse throw out of the load.
                            thisPoint.buttonVisual = (DialogPoint.PointButtonVisual)Enum.Parse(typeof(DialogPoint.PointButtonVisual), line.Substring(firstColon + 1), true);
                            break;
                        default:
                            // Unknown commands are only warned about, so a misspelled command name
                            // loses that setting without failing the file.
                            WSDebug.LogWarning("In file: " + fileName + ":" + thisPoint.id + " Found a line with a : but no matching functionality\n" + line);
                            break;
                    }
                }
                else
                {
                    //Open/Close
                    if (line.StartsWith("{"))
                    {
                        // An opening brace only confirms that an id line came before it; it adds
                        // nothing to the point.
                        if (thisPoint == null)
                        {
                            Debug.LogError("Trying to open a conversation point with { but no id set. File: " + fileName + "\nLine: " + lineNo + "\nPack: " + currPack);
                            return null;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    if (line.StartsWith("}"))
                    {
                        if (thisPoint == null)
                        {
                            Debug.LogError("Trying to close a conversation point with } but no id set. File: " + fileName + ".Line: " + lineNo);
                            return null;
                        }
                        else
                        {
                            //Optional fallback if no title was set
                            if (thisPoint.optionTitle == null)
                            {
                                // Only origin points get a random prompt here;
                                // GetRandomOptionTitle returns null for the rest, so their title
                                // stays null.
                                thisPoint.optionTitle = GetRandomOptionTitle(thisPoint);
                            }

                            if (thisPoint.forceID)
                            {
                                // Removes every occurrence of the file prefix from the id, so the
                                // stored id carries no 'fileName_' text.
                                thisPoint.id = thisPoint.id.Replace(filePrefix, "");
                            }

                            // A point is stored only here, and thisPoint is reset so the next
                            // plain line opens a new point.
                            points.Add(thisPoint);
                            thisPoint = null;
                            continue;
                        }
                    }
                        


                    // The first plain line with no point open becomes the new point's id through
                    // the constructor; plain lines after it are the point's spoken text.
                    if (thisPoint == null)
                        thisPoint = new DialogPoint(line, fileName.ToLowerInvariant(), this);
                    else
                        thisPoint.lines.Add(line);
                }

                //Next line
                lineNo++;
            }
            return new Tuple<string, List<DialogPoint>>(currPack, points);
        }

        /// <summary>
        /// Logs how many text lines the pack for this style holds, counting only points with no
        /// type; the style is lowercased to match pack keys, and a style with no loaded pack throws
        /// KeyNotFoundException.
        /// </summary>
        public void GetLineCountFor(DialogStyle style)
        {
            DialogPack pack = _dialogPacks[style.ToString().ToLowerInvariant()];

            int totalLineCountNoCommands = 0;

            foreach (DialogPoint p in pack.points)
            {
                if (string.IsNullOrEmpty(p.type)) //Ignore any dialog that is a command type
                {
                    totalLineCountNoCommands += p.lines.Count;
                }
            }

            WSDebug.Log("Lines counted: " + totalLineCountNoCommands);
        }

        //Generates the dialog that would end up being played
        public List<DialogPoint> GetDialogFor(Villager villager, Avatar avatar)
        {
            VillagerData vd = villager.villagerData;

            string[] searchDialog = { vd.dialogStyle.ToString().ToLowerInvariant(), vd.name.ToLowerInvariant(), "generic" };

            List<DialogPoint> potentialPoints = new List<DialogPoint>();

            foreach (string style in searchDialog)
            {
                //Ignore normal dialog
                if (vd.onlySpecialDialog && style != vd.name.ToLowerInvariant()) continue;

                if (_dialogPacks.ContainsKey(style))
                {
                    potentialPoints.AddRange(_dialogPacks[style].points);
                }
            }

            //Check for unique and required points
            var uniqueOverridePoints = potentialPoints.Where(p => p.unique == DialogPoint.UniquePoint.Override && !p.codeTriggered).ToList();
            // Conditions are checked only for points that passed the cheaper uniqueness filter.
            uniqueOverridePoints = uniqueOverridePoints.Where(p => p.Validate(villager, avatar)).ToList();

            // Several valid override points are logged but not fatal; the first in pack search
            // order is used.
            if (uniqueOverridePoints.Count > 1)
            {
                Debug.LogError("More than one unique dialog found for villager:");
                foreach (DialogPoint p in uniqueOverridePoints)
                {
                    WSDebug.Log(p.id);
                }
            }
            if (uniqueOverridePoints.Count > 0)
            {
                return new List<DialogPoint> { uniqueOverridePoints[0] };
            }

            var uniquePoints = potentialPoints.Where(p => p.unique == DialogPoint.UniquePoint.Solo && !p.codeTriggered).ToList();
            uniquePoints = uniquePoints.Where(p => p.Validate(villager, avatar)).ToList();
            if (uniquePoints.Count > 1)
            {
                Debug.LogError("More than one unique dialog found for villager:");
                foreach (DialogPoint p in uniquePoints)
                {
                    WSDebug.Log(p.id);
                }
            }
            if (uniquePoints.Count > 0)
            {
                return new List<DialogPoint> { uniquePoints[0] };
            }

            var runOncePoints = potentialPoints.Where(p => p.unique == DialogPoint.UniquePoint.Multiple && !p.codeTriggered).ToList();
            runOncePoints = runOncePoints.Where(p => p.Validate(villager, avatar)).ToList();
            // Multiple points are drawn at random among the valid ones, while Override and Solo
            // take the first.
            if (runOncePoints.Any())
            {
                return new List<DialogPoint> { runOncePoints[UnityEngine.Random.Range(0, runOncePoints.Count)] };
            }

            // From here the result is a list of points; the greeting is appended last only when at
            // least one request or function point was found.
            List<DialogPoint> points = new List<DialogPoint>();

            //Check for completable villager quests
            var completableRequests = GetCompleteableRequests(villager, avatar, potentialPoints);
            points.AddRange(completableRequests);
            
            //Check for the villager offering a quest
            var questPoint = GetRequestPoint(villager, potentialPoints);
            if (questPoint != null)
            {
                points.Add(questPoint);
            }

            //Check for functions that have to be called every dialog
            var functionPoints = GetFunctionPoints(villager, avatar, potentialPoints);
            points.AddRange(functionPoints);

            if (points.Count > 0)
            {
                points.Add(GetGreeting(villager, avatar, potentialPoints));
                return points;
            }

            // Random dialog is reached only when no request or function point applies, so it is
            // never mixed with the list above.
            var randomPoint = GetRandomDialog(villager, avatar, potentialPoints);
            if (randomPoint != null)
            {
                return new List<DialogPoint>() { randomPoint };
            }

            Debug.LogError("Failed to find random dialog");
            return null;
        }

        /// <summary>
        /// Looks a point up by exact, case-sensitive id in the villager's style pack and own-name
        /// pack, returning the first match or null. The generic pack is never searched, and
        /// onlySpecialDialog skips just the style pack.
        /// </summary>
        public DialogPoint FindPoint(Villager villager, string pointId)
        {
            VillagerData vd = villager.villagerData;

            string[] searchDialog = { vd.dialogStyle.ToString().ToLowerInvariant(), vd.name.ToLowerInvariant() };

            List<DialogPoint> potentialPoints = new List<DialogPoint>();

            foreach (string style in searchDialog)
            {
                //Ignore normal dialog
                if (vd.onlySpecialDialog && style == vd.dialogStyle.ToString().ToLowerInvariant()) continue;

                if (_dialogPacks.ContainsKey(style))
                {
                    potentialPoints.AddRange(_dialogPacks[style].points);
                }
            }

            var points = potentialPoints.Where(p => p.id == pointId).ToList();

            if (points.Count > 0)
            {
                return points[0];
            }

            return null;
        }

        /// <summary>
        /// Builds the option offering the villager's pending request: it derives a specific request
        /// type and a generic fallback type from the request's class, picks a random point whose
        /// requestType matches either, and attaches a SetDialogRequest action. Returns null when
        /// there is no pending request or no matching point.
        /// </summary>
        DialogPoint GetRequestPoint(Villager villager, List<DialogPoint> points)
        {
            // Located by scene search on each call; it resolves item GUIDs and keys to objects
            // whose item components supply script names.
            ContentManager content = FindObjectOfType<ContentManager>();

            Request request = villager.villagerData.request;

            if (request == null)
                return null;

            if (request.status != RequestStatus.Pending)
            {
                return null;
            }


            string requestType = null;
            string genericType = "generic";
            // Item requests take the first branch; every other kind goes through the else branch,
            // where later matching checks overwrite earlier ones.
            RequestItem requestItem = request as RequestItem;

            if (requestItem != null)
            {
                if (request is RequestDelivery)
                {
                    requestType = "delivery";
                    genericType = "generic_delivery"; //Should be valid
                }
                else
                {
                    //Search content manager for entity
                    ItemBase item = content.Search(requestItem.itemGuid).GetComponent<ItemBase>();

                    // The item's scriptName names its dialog when set, otherwise the raw GUID is
                    // used; a requestDialogueOverride then replaces either.
                    if (!string.IsNullOrEmpty(item.scriptName))
                    {
                        requestType = item.scriptName;
                    }
                    else
                    {
                        requestType = requestItem.itemGuid;
                    }

                    genericType = "generic_item";

                    if (item.requestDialogueOverride)
                    {
                        requestType = item.requestDialogueOverride.value;
                    }
                }

            }
            else
            {
                RequestCreation requestCreation = request as RequestCreation;

                // Creation requests go through four checks and the last that applies wins:
                // variant, then lowercased maker category when not None, then the unlowered
                // category name when variant is empty, then blueprintID when set. Example: variant
                // 'chair' with blueprintID 'bp_chair' ends as 'bp_chair'.
                if (requestCreation != null)
                {
                    requestType = requestCreation.variant;
                    genericType = "generic_make";
                }

                if (requestCreation != null && requestCreation.makerCategory != Item.MakerCategory.None)
                {
                    requestType = requestCreation.makerCategory.ToString().ToLowerInvariant();
                    genericType = "generic_make";
                }

                if (requestCreation != null && requestCreation.variant == "")
                {
                    requestType = requestCreation.makerCategory.ToString();
                    genericType = "generic_make";
                }

                if (requestCreation != null && !string.IsNullOrEmpty(requestCreation.blueprintID))
                {
                    requestType = requestCreation.blueprintID;
                    genericType = "generic_make";
                }

                RequestDecorate requestDecorate = request as RequestDecorate;
                if (requestDecorate != null)
                {

                    requestType = requestDecorate.exterior ? "exterior" : "interior";
                    genericType = "generic_decorate";
                }

                if (request as RequestWeedPull != null)
                {
                    // Weed pulling keeps whatever genericType was set so far in this branch, which
                    // is 'generic' unless an earlier check changed it.
                    requestType = "weed_pull";
                }

                RequestItemMultiple itemMulti = request as RequestItemMultiple;

                if (itemMulti != null)
                {
                    // A one-entry list falls back to 'item_multi_single' dialog and longer lists
                    // to 'item_multi'.
                    if (itemMulti.items.Count == 1)
                    {
                        genericType = "item_multi_single";
                    }
                    else
                    {
                        genericType = "item_multi";
                    }

                    //Currently just use the first entity
                    UnityEngine.Object item = content.Search(itemMulti.items[0].key).GetComponent<Item>();

                    // As with single items, scriptName is preferred and the item key is the
                    // fallback.
                    if (!string.IsNullOrEmpty((item as Item).scriptName))
                    {
                        requestType = (item as Item).scriptName;
                    }
                    else
                    {
                        requestType = itemMulti.items[0].key;
                    }
                }
            }

            // Points matching either the specific type or the generic fallback are pooled together
            // before the random pick.
            List<DialogPoint> possible = points.Where(p => p.requestType != null && p.requestType == requestType || p.requestType == genericType).ToList();

            if (possible.Count == 0)
            {
                WSDebug.LogWarning("Villager " + villager.name + " has request: " + requestType + " but no dialog that matches");
                return null;
            }

            DialogPoint point = possible[UnityEngine.Random.Range(0, possible.Count)];

            RequestCreation asCreation = request as RequestCreation;
            //Find the additional info 
            if (asCreation != null && asCreation.requiredResourceType != Item.ResourceType.None)
            {
                // For creation requests that need a resource type, a random point of type
                // 'request_creation_resource:' plus the lowercased type supplies extra lines;
                // without one only a warning is logged.
                List<DialogPoint> resourceDialog = points.Where(p => p.type == "request_creation_resource:" + asCreation.requiredResourceType.ToString().ToLowerInvariant()).ToList();

                if (!resourceDialog.Any())
                {
                    WSDebug.LogWarning("Villager " + villager.name + " has request: " + requestType + " with resource type: " + asCreation.requiredResourceType.ToString() + " but no extra dialog that matches");
                }
                else
                {
                    DialogPoint resourcePoint = resourceDialog[UnityEngine.Random.Range(0, resourceDialog.Count)];

                    // A new list copies the lines, so later changes to requestAdditionalInfoLines
                    // do not alter the resource point.
                    point.requestAdditionalInfoLines = new List<string>(resourcePoint.lines); 
                }
                
            }

            // The chosen point is the instance stored in its pack, so this title, the flag and the
            // added action stay on it after the call returns.
            point.optionTitle = Loc.Translate("dialog_request_question"); //"I can help you with that"
            point.constructedTitle = true;

            point.actions.Add(new DialogActionSetDialogRequest(request)); //This is a bit silly
            
            return point;
        }

        /// <summary>
        /// Creates one generated option point per request that can be handed in now: the villager's
        /// own request when in progress and completable, when marked PlacementComplete, or a
        /// completable decorate request, plus any completable delivery from requestManager. Each
        /// point carries a SetDialogRequest action followed by a CompleteRequest action whose
        /// result points come from the packs.
        /// </summary>
        List<DialogPoint> GetCompleteableRequests(Villager villager, Avatar avatar, List<DialogPoint> points)
        {
            List<DialogPoint> rPoints = new List<DialogPoint>();

            List<Request> requests = new List<Request>();

            Request direct = villager.villagerData.request;

            //Request finished. Deliveries are handled separately
            if (direct != null && !(direct is RequestDelivery) && direct.status == RequestStatus.InProgress && direct.CanComplete(avatar))
            {
                requests.Add(direct);
            }

            //Item was placed by a mod
            if (direct != null && direct.status == RequestStatus.PlacementComplete)
            {
                requests.Add(direct);
            }

            // Decorate requests are checked against the villager's data rather than the avatar.
            if (direct is RequestDecorate && direct.status == RequestStatus.InProgress && direct.CanComplete(villager.villagerData))
            {
                requests.Add(direct);
            }

            
            RequestDelivery delievery = requestManager.GetDeliveryFor(villager.villagerData);
            if (delievery != null && delievery.status == RequestStatus.InProgress && delievery.CanComplete(avatar))
            {
                requests.Add(delievery);
            }

            if (requests != null)
            {
                foreach (Request request in requests)
                {

                    DialogActionCompleteRequest action = new DialogActionCompleteRequest(request);

                    // Defaults to 'make' and each later check overwrites it, so the last matching
                    // check decides. Example: a decorate request with exterior set ends as
                    // 'decorate_exterior'.
                    string requestType = "make";
                    if (request is RequestItem)
                    {
                        requestType = "give";
                        if (request is RequestDelivery)
                        {
                            requestType = "delivery";
                        }
                    }
                    if (request is RequestItemMultiple)
                    {
                        requestType = "item_multi";
                    }

                    if (request is RequestDecorate)
                    {
                        requestType = (request as RequestDecorate).exterior ? "decorate_exterior" : "decorate_interior";
                    }

                    if (request is RequestWeedPull)
                    {
                        requestType = "weed_pull";
                    }

                    // Built fresh on each call with a fixed id per request kind and source
                    // 'dialog_manager', so it belongs to no pack.
                    DialogPoint rPoint = new DialogPoint("generated_request_complete_" + requestType, "dialog_manager", this);

                    // For every DialogAction.Result value, a random pack point whose type is
                    // 'request_', the kind, '_' and the result name becomes the point for that
                    // result; results with no such point get no entry. Example: kind 'give' and a
                    // result named X look for type 'request_give_X'.
                    foreach (DialogAction.Result result in Enum.GetValues(typeof(DialogAction.Result)))
                    {
                        List<DialogPoint> success = points.Where(p => p.type == string.Format("request_{0}_{1}", requestType, result.ToString())).ToList();
                        if (success.Any())
                        {
                            action.resultPoints.Add((DialogAction.Result)Enum.Parse(typeof(DialogAction.Result), result.ToString(), true), success[UnityEngine.Random.Range(0, success.Count)]);
                        }
                    }

                    // Titles come from separate checks in this order, so a request matching
                    // several ends with the title of the last match; creation requests split on
                    // whether they were placed or finished.
                    if (request is RequestItem)
                    {
                        rPoint.optionTitle = Loc.Translate("dialog_request_complete");
                    }

                    if (request is RequestItemMultiple)
                    {
                        rPoint.optionTitle = Loc.Translate("dialog_request_complete");
                    }

                    if (request is RequestDelivery)
                    {
                        rPoint.optionTitle = Loc.Translate("dialog_delivery_complete");
                    }

                    if (request is RequestDecorate)
                    {
                        rPoint.optionTitle = Loc.Translate("dialog_decorate_complete");
                    }

                    if (request is RequestWeedPull)
                    {
                        rPoint.optionTitle = Loc.Translate("dialog_weed_pull_complete");
                    }

                    if (request is RequestCreation)
                    {
                        if (((RequestCreation)request).status == RequestStatus.PlacementComplete)
                        {
                            rPoint.optionTitle = Loc.Translate("dialog_make_placed");
                        }
                        else
                        {
                            rPoint.optionTitle = Loc.Translate("dialog_make_complete");
                        }
                    }

                    rPoint.constructedTitle = true;

                    rPoint.actions.Add(new DialogActionSetDialogRequest(request));
                    rPoint.actions.Add(action);
                    // Each generated point gets one text line holding a single space, so its lines
                    // list is never empty.
                    rPoint.lines = new List<string>() { " " };
                    rPoints.Add(rPoint);
                }
            }


            return rPoints;
        }

        /// <summary>
        /// Per villager name, the recent origin points chosen by GetRandomDialog, oldest first and
        /// without duplicates; villagers sharing a name share this history.
        /// </summary>
        Dictionary<string, List<DialogPoint>> previousDialogUsed = new Dictionary<string, List<DialogPoint>>();
        /// <summary>
        /// Per villager name, Time.time stamps of the last four ordinary random dialogs, oldest
        /// first.
        /// </summary>
        Dictionary<string, List<float>> recentTalkTimes = new Dictionary<string, List<float>>();

        /// <summary>
        /// Chooses a random valid origin point, preferring ones not in the villager's recent
        /// history; after four talks within 300 seconds it returns a convo_done point instead, when
        /// one exists, without recording that exchange. Returns null when no origin validates.
        /// </summary>
        DialogPoint GetRandomDialog(Villager villager, Avatar avatar, List<DialogPoint> points)
        {
            float currentTime = Time.time;

            //Make the villager ignore you if you've been talking too much, this is to discourage purposeful spam
            if (recentTalkTimes.ContainsKey(villager.villagerData.name))
            {
                List<float> recentTimes = recentTalkTimes[villager.villagerData.name];
                // Example: stamps 10, 50, 90 and 130 at time 200 are all under 300 seconds old, so
                // a busy point is returned; at time 311 the first is 301 seconds old and normal
                // dialog resumes.
                if (recentTimes.Count >= 4)
                {
                    //Check if all the recent times have happened in the last 5 minutes
                    if (!recentTimes.Where(t => currentTime - t >= 300).Any())
                    {
                        List<DialogPoint> busyPoints = points.Where(p => p.type == "convo_done").ToList();
                        if (busyPoints.Any())
                        {
                            return busyPoints[UnityEngine.Random.Range(0, busyPoints.Count)];
                        }
                    }
                }
            }
            
            List<DialogPoint> origins = points.Where(p => p.isOrigin).ToList().Where(p => p.Validate(villager, avatar)).ToList();

            if (origins.Count == 0)
            {
                WSDebug.LogWarning("Couldn't find random dialog");
                return null;
            }



            // A full copy taken before history points are removed, used as the fallback pool when
            // every valid origin was said recently.
            List<DialogPoint> origins2 = new List<DialogPoint>(origins); 

            //Check the previously talked about stuff
            if (previousDialogUsed.ContainsKey(villager.villagerData.name))
            {
                foreach (DialogPoint point in previousDialogUsed[villager.villagerData.name])
                {
                    if (origins.Contains(point))
                    {
                        origins.Remove(point);
                    }
                }
            }

            DialogPoint p = origins2[UnityEngine.Random.Range(0, origins2.Count)]; //Just in case all options have been talked about

            if (origins.Count != 0)
            {
                p = origins[UnityEngine.Random.Range(0, origins.Count)];
            }
            else
            {
                //Can't repeat unless there's no other option
                if (origins2.Count > 1 && previousDialogUsed.ContainsKey(villager.villagerData.name) && p == previousDialogUsed[villager.villagerData.name][previousDialogUsed[villager.villagerData.name].Count - 1])
                {
                    // Example: valid origins A and B with history [A, B] leave origins empty; if
                    // the fallback draws B, the newest entry, it is removed and A is drawn
                    // instead.
                    origins2.Remove(p);
                    p = origins2[UnityEngine.Random.Range(0, origins2.Count)];
                }
            }
            
            if (!previousDialogUsed.ContainsKey(villager.villagerData.name))
            {
                previousDialogUsed.Add(villager.villagerData.name, new List<DialogPoint>());
            }

            //Keep track of whats been said to prevent instant repeats
            if (!previousDialogUsed[villager.villagerData.name].Contains(p))
            {
                previousDialogUsed[villager.villagerData.name].Add(p);
            }

            // Trims as soon as the list reaches three, so at most two points remain; example: [A,
            // B] plus C becomes [B, C].
            if (previousDialogUsed[villager.villagerData.name].Count == 3)
            {
                previousDialogUsed[villager.villagerData.name].RemoveAt(0);
            }

            //Track the times they've been spoken to recently
            if (!recentTalkTimes.ContainsKey(villager.villagerData.name))
            {
                recentTalkTimes.Add(villager.villagerData.name, new List<float>());
            }

            // Stamps are recorded only when ordinary random dialog is returned, not for busy
            // replies or any other dialog path.
            recentTalkTimes[villager.villagerData.name].Add(Time.time);

            // Keeps the newest four stamps, the count the busy check above needs.
            if (recentTalkTimes[villager.villagerData.name].Count > 4)
            {
                recentTalkTimes[villager.villagerData.name].RemoveAt(0);
            }

            return p;
        }

        /// <summary>
        /// Returns one random point per group of valid function points, grouping by type, or by id
        /// for points without a type. Example: valid points typed 'shop' and 'shop' plus an untyped
        /// point 'tip' form two groups and give two results.
        /// </summary>
        private List<DialogPoint> GetFunctionPoints(Villager villager, Avatar avatar, List<DialogPoint> points)
        {
            List<DialogPoint> fnPoints = points.Where(p => p.isFunction && p.Validate(villager, avatar)).ToList();

            Dictionary<string, List<DialogPoint>> groups = new Dictionary<string, List<DialogPoint>>();

            foreach (DialogPoint fnPoint in fnPoints)
            {
                string type = fnPoint.type != null ? fnPoint.type : fnPoint.id;

                if (!groups.ContainsKey(type))
                {
                    groups.Add(type, new List<DialogPoint>());
                }

                groups[type].Add(fnPoint);
            }

            List<DialogPoint> rPoints = new List<DialogPoint>();

            foreach (KeyValuePair<string, List<DialogPoint>> pair in groups)
            {
                rPoints.Add(pair.Value[UnityEngine.Random.Range(0, pair.Value.Count)]);
            }

            return rPoints;

        }

        /// <summary>
        /// Returns a random valid greeting point, or null with an error log when none validates.
        /// </summary>
        private DialogPoint GetGreeting(Villager villager, Avatar avatar, List<DialogPoint> points)
        {
            //Get greeting
            List<DialogPoint> greetings = points.Where(p => p.isGreeting && p.Validate(villager, avatar)).ToList();

            if (greetings.Count == 0)
            {
                Debug.LogError("Couldn't find a greeting!");
                return null;
            }

            DialogPoint greeting = greetings[UnityEngine.Random.Range(0, greetings.Count)];

            return greeting;
        }

        /// <summary>
        /// Gives origin points without a choice line a random translated opening prompt; it runs
        /// during parsing, and non-origin points get null.
        /// </summary>
        string GetRandomOptionTitle(DialogPoint point)
        {
            //Skip any extro lines
            if (!point.isOrigin)
            {
                return null;
            }


            string[] hellos = new string[]
            {
                "dialog_start_whats_up", //"What's Up?",
                "dialog_start_hows_it_going", //"How's it going?",
                "dialog_start_talk_to_me" //"Talk to me!",
            };

            return Loc.Translate(hellos[UnityEngine.Random.Range(0, hellos.Length)]);
        }

        /// <summary>
        /// Returns a random valid point of type ambient_greeting from the villager's style,
        /// own-name and generic packs, or null when there is none. Here onlySpecialDialog skips
        /// only the style pack, so generic ambient greetings stay available.
        /// </summary>
        public DialogPoint GetAmbientGreeting(Villager villager)
        {
            VillagerData vd = villager.villagerData;

            string[] searchDialog = { vd.dialogStyle.ToString().ToLowerInvariant(), vd.name.ToLowerInvariant(), "generic" };

            List<DialogPoint> potentialPoints = new List<DialogPoint>();

            foreach (string style in searchDialog)
            {
                //Ignore normal dialog
                if (vd.onlySpecialDialog && style == vd.dialogStyle.ToString().ToLowerInvariant()) continue;

                if (_dialogPacks.ContainsKey(style))
                {
                    potentialPoints.AddRange(_dialogPacks[style].points);
                }
            }

            //We don't need to care about which avatar is selected, it'll be player0
            Avatar avatar = Avatar.player0;

            List<DialogPoint> ambientPoints = potentialPoints.Where(p => p.type == "ambient_greeting" && p.Validate(villager, avatar)).ToList();

            if (ambientPoints.Count == 0)
            {
                return null;
            }

            return ambientPoints[UnityEngine.Random.Range(0, ambientPoints.Count)];
        }

        /// <summary>
        /// Logs pack name, id and raw option title for every point whose lines are null or empty.
        /// </summary>
        public void PrintEmptyPoints()
        {
            string output = "";
            foreach (KeyValuePair<string, DialogPack> pack in _dialogPacks)
            {
                var points = pack.Value.points.Where(p => p.lines == null || (p.lines != null && p.lines.Count == 0));
                foreach (DialogPoint point in points)
                {
                    output += pack.Key + "," + point.id + "\n";
                    output += "choices:" + point._optionTitle + "\n";
                }
            }
            Debug.Log(output);
        }

        /// <summary>
        /// Logs pack name and id for every point whose raw option title contains a comma.
        /// </summary>
        public void ListMultiChoices()
        {
            string output = "";
            foreach (KeyValuePair<string, DialogPack> pack in _dialogPacks)
            {
                var points = pack.Value.points.Where(p => !string.IsNullOrEmpty(p._optionTitle) && p._optionTitle.Contains(","));
                foreach (DialogPoint point in points)
                {
                    output += pack.Key + "," + point.id + "\n";
                }
            }
            Debug.Log(output);
        }

        /// <summary>
        /// Logs an approximate word count over all text lines and option titles, taking spaces plus
        /// one per string. Example: 'Hello there friend' counts three, and an empty line counts
        /// one. Outside play mode it logs an error and returns.
        /// </summary>
        public void CountWords()
        {
            if(!Application.isPlaying)
            {
                Debug.LogError("Game must be running in editor");
                return;
            }

            int wordCount = 0;
            foreach (KeyValuePair<string, DialogPack> pack in _dialogPacks)
            {
                foreach (var point in pack.Value.points)
                {
                    foreach (var line in point.lines)
                    {
                        wordCount += line.Count(c => c == ' ') + 1;
                    }

                    if (point._optionTitle != null)
                        wordCount += point._optionTitle.Count(c => c == ' ') + 1;
                }
            }
            
            Debug.Log("Dialogue word count: " + wordCount);
        }
    }
}
