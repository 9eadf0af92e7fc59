/*
 * Keeps the player's letters as a saved asset and decides when new ones arrive. CheckForNew does
 * its work at most once per game day, tracked by the "mailbox_check" setting. On such a day it
 * unlocks authored letters whose conditions are met. It also builds calendar-event letters: one on
 * the event day, and one in the days before the next occurrence. Every letter lives in the inbox
 * list, and an id dictionary is rebuilt after each addition so that Find and UnlockLetter can skip
 * ids already received. Save writes the list as XML and registers the file for compression. Load
 * decompresses it, reads XML or the binary format, and rebuilds the dictionary.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Script.Seasonal;
using LootLocker.Requests;
using UnityEngine;

namespace Dallalor.Online {
    [CreateAssetMenu(fileName = "MailInbox", menuName = "Lansanor/One-Time/Mail Inbox", order = 1)]
    public class MailInbox : SaveObject
    {
        /// <summary>
        /// Authored letter assets; each is copied into the inbox once IsUnlocked passes for the
        /// instance settings.
        /// </summary>
        [SerializeField] List<LetterObject> taldelinLetters;
        /// <summary>
        /// Every received letter, deleted ones included, since deletion only sets a flag; it is
        /// written and read by Save and Load.
        /// </summary>
        [DoNotSerialize()] [HideInInspector] public List<LetterBase> inbox;
        /// <summary>
        /// Letter id to letter; when ids repeat, the earliest entry in inbox wins because
        /// GenerateLookup skips keys it already has.
        /// </summary>
        Dictionary<string, LetterBase> lookup;

        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private WorldTime worldTime;
        [SerializeField] private WorldInfo _worldInfo;
        private Coroutine onlineCheckRoutine;

        /// <summary>
        /// Counts deleted letters too, since it scans inbox rather than GetLetters.
        /// </summary>
        public bool newMail => inbox.Any(letter => letter.read == false);
        GameManager gameManager;

        [SerializeField] GameObject lootLockerPrefab;
        [SerializeField] private CalendarEventManager _eventManager;

        public void CheckForNew() {
            // Rebuilt first so the Find calls below see letters loaded or added since the last
            // check.
            GenerateLookup();

            // Check for new Taldelin letters if we've advanced to a new day
            if (instanceSettings.Get("mailbox_check") != worldTime.GetPlaytimeGameDays().ToString()) {
                // find locked letters that we can unlock
                List<LetterObject> newLetters = taldelinLetters.Where(l => l.IsUnlocked(instanceSettings) && Find(l.id) == null).ToList();
                // Unlock them
                foreach(LetterObject letter in newLetters) {
                    // UnlockLetter adds through AddLetter, which rebuilds the lookup, so the id is
                    // recorded before the next letter is handled.
                    UnlockLetter(letter);
                }

                // Each unlocked event takes exactly one branch per check: the same-day letter when
                // today matches, the advance letter otherwise.
                foreach(var cEvent in _eventManager.events.Where(e => e.isUnlocked)) {
                    // EVENT DAY: Send this on the day of
                    if (cEvent.day - 1 == _worldInfo.dayOfSeason && (cEvent.season == _worldInfo.season || cEvent.allSeasons)) {
                        // only send a single message, based on the day after year 0
                        if (inbox.Find(l => l.id == cEvent.eventID + "_" + worldTime.GetPlaytimeGameDays()) == null) {
                            // cEvent.day is one higher than dayOfSeason, so an event on day 5
                            // matches dayOfSeason 4. The id ends in today's playtime day, for
                            // example "<eventID>_120", so a second check that day finds it and
                            // sends nothing.
                            var sameDayLetter = new LetterBase();
                            sameDayLetter.id = cEvent.eventID + "_" + worldTime.GetPlaytimeGameDays();
                            sameDayLetter.sender = Loc.Translate(cEvent.letterSender.name);
                            sameDayLetter.contents = Loc.Translate(cEvent.letterContentSameDay);
                            // Times are whole hours, so a startTime of 9 fills the placeholder as
                            // "9:00".
                            sameDayLetter.contents = sameDayLetter.contents.Replace("<event_starttime>",  cEvent.startTime + ":00");
                            sameDayLetter.contents = sameDayLetter.contents.Replace("<event_endtime>",  cEvent.endTime + ":00");

                            AddLetter(sameDayLetter);
                        }
                    }
                    // PREVIEW DAY: Send up to 7 days before the next event
                    else {
                        // There is no upper bound on the day test, so with nextDay 130 the letter
                        // goes out on any check from day 123 on. Its id carries nextDay, giving
                        // one advance letter per occurrence.
                        var nextDay = cEvent.GetNextDateForEvent(_worldInfo);
                        if (worldTime.GetPlaytimeGameDays() >= nextDay-7) {
                            if (inbox.Find(l => l.id == cEvent.eventID + "_" + nextDay + "_advance") == null)  {
                                var advanceLetter = new LetterBase();
                                advanceLetter.id = cEvent.eventID + "_" + nextDay + "_advance";
                                advanceLetter.sender = Loc.Translate(cEvent.letterSender.name);
                                advanceLetter.contents = Loc.Translate(cEvent.letterContentAdvanced);
                                // Item2 is the day number written into the text; Item1 is turned
                                // into a string and translated as the season name.
                                var advanceDateData = _worldInfo.ConvertDaysToDate(nextDay);
                                advanceLetter.contents = advanceLetter.contents.Replace("<next_event_day>", advanceDateData.Item2.ToString());
                                advanceLetter.contents = advanceLetter.contents.Replace("<next_event_season>", Loc.Translate(advanceDateData.Item1.ToString()));

                                AddLetter(advanceLetter);
                            }
                        }
                    }
                }

                // Recording today's playtime day makes later calls on the same day skip this whole
                // block.
                instanceSettings.Set("mailbox_check", worldTime.GetPlaytimeGameDays().ToString());
            }
        }

        /// <summary>
        /// Creates the LootLocker prefab when Globals.lootLocker is unset, requests GM messages,
        /// and yields one frame at a time until the status reports progress of at least 1. It then
        /// logs each message body.
        /// </summary>
        private System.Collections.IEnumerator GetOnlineMessages() {
            if (!Globals.lootLocker) {
                Instantiate(lootLockerPrefab);
            }

            OnlineActionStatus status = new OnlineActionStatus();
            List<LootLockerGMMessage> messages = new List<LootLockerGMMessage>();
            Globals.lootLocker.GetMessages(messages, status);
            while (!status.isDone) {
                yield return null;
            }

            // display messages
            foreach(var msg in messages) {
                Debug.Log(msg.body);
            }
        }

        /// <summary>
        /// Builds the lookup lazily when none exists yet; unknown ids return null instead of
        /// throwing.
        /// </summary>
        public LetterBase Find(string id) {
            if (lookup == null) {
                GenerateLookup();
            }

            if (lookup.ContainsKey(id)) {
                return lookup[id];
            }
            else
                return null;
        }

        /// <summary>
        /// Always rebuilds from scratch, so each AddLetter costs a full pass over inbox.
        /// </summary>
        void GenerateLookup(){
            lookup = new Dictionary<string, LetterBase>();
            foreach(LetterBase letter in inbox) {
                if (!lookup.ContainsKey(letter.id)) {
                    lookup.Add(letter.id, letter);
                }
            }
        }

        /// <summary>
        /// Returns a new list in inbox order with deleted letters left out, so callers may sort it
        /// freely.
        /// </summary>
        public List<LetterBase> GetLetters() {
            return inbox.Where(l => !l.deleted).ToList();
        }

        /// <summary>
        /// Does no id check of its own; CheckForNew and UnlockLetter test for duplicates before
        /// calling.
        /// </summary>
        public void AddLetter(LetterBase letter) {
            if (inbox == null) {
                inbox = new List<LetterBase>();
            }

            inbox.Add(letter);
            GenerateLookup();
        }

        /// <summary>
        /// Linear search of the authored letters; the first match is sent, and an unknown id only
        /// logs an error.
        /// </summary>
        public void UnlockLetter(string letterId) {
            foreach(var letter in taldelinLetters) {
                if (letter.id == letterId) {
                    UnlockLetter(letter);
                    return;
                }
            }

            Debug.LogError("Couldn't send letter with id: " + letterId + ". Letter Object not found.");
        }

        /// <summary>
        /// Reads lookup directly, so it must already exist; CheckForNew, Find, AddLetter and Load
        /// all build it. The template is copied through the LetterBase constructor, and translated
        /// sender and contents replace the copy's when translateContent is set.
        /// </summary>
        public void UnlockLetter(LetterObject letter) {
            if (lookup.ContainsKey(letter.id)) {
                return; // don't send the same letter twice
            }

            LetterBase newLetter = new LetterBase(letter.letter);
            newLetter.id = letter.id;
            if (letter.translateContent) {
                newLetter.sender = Loc.Translate(letter.letter.sender);
                newLetter.contents = Loc.Translate(letter.letter.contents);
            }
            AddLetter(newLetter);
        }

        #region Save/Load

        /// <summary>
        /// FileMode.Create overwrites any earlier save. A failure is logged and rethrown, so the
        /// file is registered for compression only after a successful write.
        /// </summary>
        public override void Save() {
            if (serializer == null) {
                serializer = new XmlSerializer(typeof(List<LetterBase>));
            }

            try {
                FileStream stream = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(stream, inbox);
                stream.Close();
                stream.Dispose();
            }
            catch (Exception e) {
                Console.WriteLine(e);
                throw;
            }
            Globals.saveManager.RegisterFileForCompression(filePath);
        }

        public override void Load() {
            //Start with an empty inbox, in case there is no save file.
            inbox = new List<LetterBase>();

            // Decompression runs before the existence check; the NoFile status together with a
            // missing file means there is nothing to load.
            SaveManager.CompressionActionStatus decompressResult = Globals.saveManager.DecompressFile(filePath);
            //If the file doesn't exist, return (we'll default to an empty inbox)
            if (!File.Exists(filePath) && decompressResult == SaveManager.CompressionActionStatus.NoFile) {
                // No save yet: the empty inbox still gets an empty lookup, so UnlockLetter can use
                // it.
                GenerateLookup();
                return;
            }
            // A successful decompression means an XML save. Any other status with a file present
            // is read in the binary SaveObjectData format.
            bool isCompressed = decompressResult == SaveManager.CompressionActionStatus.Succeeded;

            serializer = new XmlSerializer(typeof(List<LetterBase>));

            FileStream stream = null;
            try {
                stream = File.Open(filePath, FileMode.Open);
                if (isCompressed) {
                    inbox = serializer.Deserialize(stream) as List<LetterBase>;
                }
                else {
                    // Types are resolved through SaveManager's binder, and the list is taken from
                    // the wrapper's data field.
                    SaveManager.SaveObjectData dataObject = (SaveManager.SaveObjectData)(new BinaryFormatter { Binder = new SaveManager.SaveDataBinder() }).Deserialize(stream);
                    inbox = (List<LetterBase>)dataObject.data;
                }
            }
            catch (Exception e) {
                // Rethrown after logging; the finally block still closes the stream.
                Console.WriteLine(e);
                throw;
            }
            finally {
                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            // Rebuilt here so Find and UnlockLetter see the loaded letters.
            GenerateLookup();
        }
        #endregion
    }
}
