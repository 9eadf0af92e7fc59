/*
 * Loads localised strings from comma-separated text assets, builds a lookup for the chosen
 * language and translates ids, game objects and dialog points. LoadLanguages fills the master list
 * and id lookup. SwitchLanguage then projects one language into currentLanguageLookup and, for
 * languages other than English, rebuilds the dialog translations. Translate loads lazily and
 * records which ids resolved or failed. Editor helpers add entries and write each category back to
 * a pack file in the layout LoadLanguages reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.Character;
using System.Text;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using Dallalor.Fishing;
using System.IO;
using System.Text.RegularExpressions;

namespace Dallalor.Core
{
	public static class Loc
	{
        /// <summary>
        /// Master list in load order; SaveLanguages writes from it, so this order is the order of
        /// rows in each written file.
        /// </summary>
        static List<LocalisedString> strings;
        static Dictionary<string, LocalisedString> stringsLookup;
        /// <summary>
        /// Maps each non-empty id to its text in the current language, with an empty string where
        /// that language is absent.
        /// </summary>
        static Dictionary<string, string> currentLanguageLookup;
        public static SupportedLanguages currentLanguage = SupportedLanguages.English;
        /// <summary>
        /// Filled by ImportTranslatedDialog and read by TranslateDialogPoint; it stays null until a
        /// language other than English has been imported.
        /// </summary>
        static Dictionary<string, DialogTranslation> _dialogTranslations;
        static List<string> errors, successes;

        /// <summary>
        /// Language indices, counted from the fourth column of a dialog row, that may contain
        /// Cyrillic or CJK characters without being flagged.
        /// </summary>
        static List<int> notAscii = new List<int>() { 4, 5, 6, 7, 10 };

        /// <summary>
        /// Rebuilds everything from the LanguagePacks resources; each pack's asset name must parse
        /// case-insensitively as a category name, or Enum.Parse throws.
        /// </summary>
        public static void LoadLanguages()
        {
            errors = new List<string>();
            strings = new List<LocalisedString>();
            stringsLookup = new Dictionary<string, LocalisedString>();

            //load in each LocalisedStrings file
            UnityEngine.Object[] languagePacks = Resources.LoadAll("LanguagePacks", typeof(TextAsset));

            if (languagePacks == null || languagePacks.Length == 0)
            {
                WSDebug.LogWarning("Could not find any Language Files!");
                return;
            }

            foreach (UnityEngine.Object pack in languagePacks)
            {
                LocalisedString.LocalisedStringCategory category = (LocalisedString.LocalisedStringCategory)Enum.Parse(typeof(LocalisedString.LocalisedStringCategory), pack.name, true);
                TextAsset txt = ((TextAsset)pack);

                List<string[]> lines = NewProcessLines(txt.text.Replace("\r",""));

                // Every row from NewProcessLines has at least one field, so ss[0] is always
                // present; comment rows and the header row written by SaveLanguages are skipped.
                foreach (string[] ss in lines)
                {
                    //ignore the 'LANGUAGE PACK' line and commented lines
                    if (ss[0].StartsWith("#") || ss[0].ToLowerInvariant().StartsWith("language pack"))
                        continue;

                    // When an id appears twice across packs, the first one loaded wins and the
                    // later one is dropped with a warning; repeats of an empty id are dropped
                    // silently.
                    LocalisedString newString = new LocalisedString(ss);
                    newString.category = category;

                    //if the string has not already been added then add it.
                    if (!stringsLookup.ContainsKey(newString.id))
                    {
                        strings.Add(newString);
                        stringsLookup.Add(newString.id, newString);
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(newString.id))
                        {
                            WSDebug.LogWarning("File: " + pack.name + " - Duplicate Loc ID: " + newString.id);
                        }
                    }
                }
            }

            successes = new List<string>();
            errors = new List<string>();

            SwitchLanguage(currentLanguage);
        }

        /// <summary>
        /// translation[i] is read for the language whose enum value is i, so the enum order must
        /// match the order of translations held in each entry.
        /// </summary>
        public static void SwitchLanguage(SupportedLanguages newLanguage)
        {
            currentLanguageLookup = new Dictionary<string, string>();

            foreach (LocalisedString line in strings)
            {
                if (!String.IsNullOrEmpty(line.id))
                {
                    // Example: a language with value 3 needs a translation array of length 4 or
                    // more; shorter entries map to an empty string, which Translate treats as
                    // missing.
                    if (line.translation.Length < (int)(newLanguage + 1))
                    {
                        if(Application.isEditor)
                        {
                            Debug.Log("Missing " + newLanguage.ToString() + " translation for string " + line.id);
                        }

                        currentLanguageLookup.Add(line.id, "");
                    }
                    else
                    {
                        if(Application.isEditor && string.IsNullOrEmpty(line.translation[(int)newLanguage]))
                        {
                            Debug.Log("Empty string in " + newLanguage.ToString() + " for string " + line.id);
                        }

                        currentLanguageLookup.Add(line.id, line.translation[(int)newLanguage]);
                    }
                }
            }

            currentLanguage = newLanguage;

            // Dialog translations are only rebuilt for non-English languages, because
            // ImportTranslatedDialog returns at once for English.
            ImportTranslatedDialog(newLanguage);
        }

        public static void SwitchLanguage()
        {
            //see what language the computer is set to
            var language = System.Globalization.CultureInfo.CurrentUICulture;
            // A specific culture such as fr-FR is replaced by its neutral parent, so EnglishName
            // reads French rather than French (France).
            if (!language.IsNeutralCulture) language = language.Parent;

            SupportedLanguages result;

            if (Enum.TryParse<SupportedLanguages>(language.EnglishName, true, out result))
            {
                SwitchLanguage(result);
            }
            else
            {
                // These names contain spaces and brackets, so they can never equal an enum name
                // and are mapped by hand; any other unmatched culture leaves the current language
                // unchanged.
                switch (language.EnglishName)
                {
                    case "Chinese (Traditional)":
                        SwitchLanguage(SupportedLanguages.TraditionalChinese);
                        break;
                    case "Chinese (Simplified)" :
                        SwitchLanguage(SupportedLanguages.SimplifiedChinese);
                        break;
                }
            }

        }

        /// <summary>
        /// Returns err_id_null for a null id, and the language name followed by "string missing"
        /// when the id is unknown or its text is empty, so callers always get a displayable string.
        /// </summary>
        public static string Translate(string id)
        {
            if (id == null)
            {
                WSDebug.LogWarning("Loc: ID was null");
                return "err_id_null";
            }

            //clean id
            id = id.Replace("\n", "").Replace("\r", "").Replace(" ", "");
            // Ids are matched with newlines and spaces removed and in lower case, so Red Apple
            // followed by a newline becomes redapple; pack ids must be stored in that form to
            // match.
            id = id.ToLowerInvariant();

            //make sure we're good
            if(strings == null)
            {
                LoadLanguages();
            }

            if (currentLanguageLookup.ContainsKey(id) && !String.IsNullOrEmpty(currentLanguageLookup[id]))
            {
                AddSuccess(id);
                // Pack text stores a line break as a backslash followed by n, which becomes a real
                // newline here.
                return currentLanguageLookup[id].Replace("\\n","\n");
            }

            AddError(id);
            return currentLanguage.ToString() + " string missing";
        }

        /// <summary>
        /// Chooses exactly one dialog translation for a point and villager, and needs
        /// _dialogTranslations to have been filled by a non-English import.
        /// </summary>
        public static DialogTranslation TranslateDialogPoint(Dallalor.Dialog.DialogPoint point, Villager villager)
        {
            // Unless forceID is set, every occurrence of the source plus an underscore is removed,
            // so id farm_hello with source farm becomes hello.
            string adjustedPointID = point.forceID ? point.id : point.id.Replace(point.source + "_", "");

            // Only the stored id and source file are lowercased, so the point's id and source must
            // already be lowercase to match. The query is lazy and rescans the whole dictionary on
            // each Any, Count and ToList.
            var search = _dialogTranslations.Where(trans => adjustedPointID == trans.Value.id.ToLowerInvariant());
            search = search.Where(trans => point.source == trans.Value.sourceFile.ToLowerInvariant());

            var villagerMatch = search.Where(trans => trans.Value.pack == villager.villagerData.name.ToLowerInvariant());
            // Pack priority is the villager's own name, then its dialog style, then generic. A
            // villager with onlySpecialDialog and no match by name keeps the set unfiltered by
            // pack.
            if(villagerMatch.Any())
            {
                search = villagerMatch;
            }
            else if(!villager.villagerData.onlySpecialDialog) //onlySpecialDialog is set for villagers that use a custom language
            {
                var typeMatch = search.Where(trans => trans.Value.pack == villager.villagerData.dialogStyle.ToString().ToLowerInvariant());
                if(!typeMatch.Any())
                {
                    search = search.Where(trans => trans.Value.pack == "generic");
                }
                else
                {
                    search = typeMatch;
                }
            }

            if (!search.Any())
            {
                AddError(point.source + "." + point.id);
                Debug.LogWarning("Missing " + currentLanguage.ToString() + " translation for string: " + point.id);
                return new DialogTranslation(currentLanguage.ToString() + " translation missing", currentLanguage.ToString() +" translation missing");
            }

            if(search.Count() > 1)
            {
                Debug.LogWarning("More than one potential match for dialogue translation: " + point.source + "." + point.id);
                AddError(point.source + "." + point.id);
                return new DialogTranslation(currentLanguage.ToString() + " translation missing", currentLanguage.ToString() + " translation missing");
            }

            return search.ToList()[0].Value;
        }

        public static bool HasTranslation(string id)
        {
            if (id == null)
            {
                return false;
            }

            //clean id
            id = id.Replace("\n", "").Replace("\r", "").Replace(" ", "");
            id = id.ToLowerInvariant();

            // Unlike Translate, this returns true for an id whose current-language text is empty.
            return currentLanguageLookup.ContainsKey(id);
        }

        static void AddSuccess(string id)
        {
            if(successes.Contains(id))
            {
                return;
            }

            successes.Add(id);
        }

        static void AddError(string id)
        {
            if (errors.Contains(id))
                return;

            errors.Add(id);
            WriteErrorFile();
        }

        static void WriteErrorFile()
        {
            
        }

        /// <summary>
        /// Writes every id Translate has resolved since the last load, one per line, to a folder
        /// under the user's Documents, creating the folder if needed and overwriting any earlier
        /// file.
        /// </summary>
        public static void WriteSuccessFile()
        {
            string str = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/DallalorLifeTemp/loc_used.txt";
            string directoryName = Path.GetDirectoryName(str);

            if(!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            using (StreamWriter outputFile = new StreamWriter(str))
            {
                foreach (string id in successes)
                {
                    outputFile.WriteLine(id);
                }
            }
        }

        /// <summary>
        /// Returns null before loading. The id from FindID is used as it is, without the space
        /// stripping that Translate applies.
        /// </summary>
        public static LocalisedString GetLocalisedString(GameObject obj)
        {
            if (stringsLookup == null)
                return null;

            string id = FindID(obj);

            if (stringsLookup.ContainsKey(id))
            {
                return stringsLookup[id];
            }

            return null;
        }

        public static LocalisedString GetLocalisedString(string id)
        {
            if (stringsLookup.ContainsKey(id))
            {
                return stringsLookup[id];
            }

            return null;
        }

        /// <summary>
        /// Returns an empty id for a missing object or when the scene has no ContentManager. An
        /// item whose guid resolves uses its master's name, so every copy shares one entry; any
        /// other object uses its own name. Both are lowercased.
        /// </summary>
        static string FindID(GameObject obj)
        {
            if(!obj)
            {
                return "";
            }

            ItemBase item = obj.GetComponent<ItemBase>();

            ContentManager contentManager = GameObject.FindObjectOfType<ContentManager>();
            if (!contentManager)
            {
                return "";
            }

            if (item)
            {
                GameObject master = contentManager.Search(item.guid);
                if(master)
                {
                    return master.name.ToLowerInvariant();
                }
            }

            return obj.name.ToLowerInvariant();
        }

        /// <summary>
        /// A non-empty customName on the item bypasses the language packs; otherwise the FindID
        /// result goes through Translate's normalisation and lookup.
        /// </summary>
        public static string Translate(GameObject obj)
        {
            ItemBase item = obj.GetComponent<ItemBase>();

            if(item && item.customName != "")
            {
                return item.customName;
            }

            return Translate(FindID(obj));
        }

        /// <summary>
        /// Rejects an id that is already present and logs an error; otherwise adds the entry and
        /// rewrites every pack file.
        /// </summary>
        public static void SaveEntry(LocalisedString change)
        {
            if(stringsLookup.ContainsKey(change.id))
            {
                Debug.LogError("An entry with the id: " + change.id + " already exists.");
                return;
            }

            strings.Add(change);
            stringsLookup.Add(change.id, change);

            SaveLanguages();
        }

        /// <summary>
        /// Later checks override earlier ones, so the last matching component decides: an item that
        /// is also a PlaceableItem becomes Placeable, and any object with a FishVariant becomes
        /// Fish whatever else it has.
        /// </summary>
        public static LocalisedString NewEntry(GameObject obj)
        {
            LocalisedString newEntry = new LocalisedString();
            newEntry.id = Loc.FindID(obj);
            newEntry.category = LocalisedString.LocalisedStringCategory.Undefined;

            ItemBase item = obj.GetComponent<ItemBase>();
            if (item)
            {
                newEntry.category = LocalisedString.LocalisedStringCategory.Item;

                if (item as Pattern)
                {
                    newEntry.category = LocalisedString.LocalisedStringCategory.Pattern;
                }

                if(item as ItemMakerPiece)
                {
                    newEntry.category = LocalisedString.LocalisedStringCategory.MakerPiece;
                }

                if(item as PlaceableItem)
                {
                    newEntry.category = LocalisedString.LocalisedStringCategory.Placeable;
                }

                if(item as Dallalor.Player.PlayerWearableFromMesh)
                {
                    newEntry.category = LocalisedString.LocalisedStringCategory.Wearable;
                }
            }

            if (obj.GetComponent<Dallalor.Character.Villager>())
            {
                newEntry.category = LocalisedString.LocalisedStringCategory.Villager;
            }

            if (obj.GetComponent<MakerBlueprint>())
            {
                newEntry.category = LocalisedString.LocalisedStringCategory.Blueprint;
            }

            if (obj.GetComponent<FishVariant>())
            {
                newEntry.category = LocalisedString.LocalisedStringCategory.Fish;
            }

            // If the id already exists, SaveEntry keeps the old entry, and the object returned
            // here is not the one stored.
            SaveEntry(newEntry);

            return newEntry;
        }

        public static void SaveLanguages()
        {
            //sort into categories
            List<LocalisedString>[] separated = new List<LocalisedString>[Enum.GetNames(typeof(LocalisedString.LocalisedStringCategory)).Length];
            for (int i = 0; i < separated.Length; i++)
            {
                separated[i] = new List<LocalisedString>();
            }

            // Each category's integer value is used as an array index, so category values must run
            // from 0 upward without gaps.
            foreach (LocalisedString str in strings)
            {
                separated[(int)str.category].Add(str);
            }

            //create new file for each language pack
            string path = "Assets/Resources/LanguagePacks/";

            // Every category gets a file, empty ones included, and each file is named after its
            // category so LoadLanguages can parse the category back.
            for (int i = 0; i < separated.Length; i++)
            {

                if (!Directory.Exists(path))
                {
                   Directory.CreateDirectory(path); 
                }

                string filename = Enum.GetNames(typeof(LocalisedString.LocalisedStringCategory))[i];

                using (StreamWriter outputFile = new StreamWriter(path + filename + ".txt"))
                {
                    // LoadLanguages skips this header because, once lowercased, it starts with
                    // "language pack".
                    outputFile.WriteLine("LANGUAGE PACK: " + filename.ToUpper());
                    foreach (LocalisedString ss in separated[i])
                    {
                        outputFile.WriteLine(ss.AsString());
                    }
                }
            }
        }

        /// <summary>
        /// Looks up an inline sprite tag for a currency name without regard to case; unknown names
        /// return an empty string.
        /// </summary>
        public static string GetSpriteCodeFor(string what)
        {
            var dict = new Dictionary<string, string>()
            {
                {"currency_normal", "<sprite=0>" },
                {"currency_special", "<sprite=1>" },
            };

            if (!dict.ContainsKey(what.ToLowerInvariant()))
            {
                return "";
            }

            return dict[what.ToLowerInvariant()];
        }

        /// <summary>
        /// Rebuilds the dialog dictionary from every DialogPacks text asset; English returns before
        /// anything is read or reset.
        /// </summary>
        static void ImportTranslatedDialog(SupportedLanguages language)
        {
            if (language == SupportedLanguages.English)
                return;

            UnityEngine.Object[] dialogPacks = Resources.LoadAll("DialogPacks", typeof(TextAsset));

            if (dialogPacks == null || dialogPacks.Length == 0)
            {
                WSDebug.LogWarning("Could not find any Dialog Files!");
                return;
            }

            _dialogTranslations = new Dictionary<string, DialogTranslation>();

            string missing = "";
            string incorrect = "";

            foreach (UnityEngine.Object source in dialogPacks)
            {
                TextAsset txt = (TextAsset)source;

                List<string[]> lines = Loc.NewProcessLines(txt.text.Replace("\r", ""));
                List<DialogTranslation> choiceDialog = new List<DialogTranslation>();

                int count = 0;
                foreach (string[] ss in lines)
                {
                    count++;

                    //empty line or comment line
					if (ss[0].StartsWith("#") || ss[0].ToLowerInvariant().StartsWith("dialog_id") || string.IsNullOrEmpty(ss[0]))
                        continue;

                    // The lowercased asset name becomes the source file that TranslateDialogPoint
                    // and choice matching compare against.
                    DialogTranslation newPoint = new DialogTranslation(ss, source.name.ToLowerInvariant(), language);

                    // Rows with fewer than 11 columns are listed for the editor log; the id, asset
                    // name and third column are joined without separators.
                    if(ss.Length < 11)
                    {
                        missing += ss[0] + source.name + ss[2] + "\n";
                    }

                    if(Application.isEditor)
                    {
                        //sanity check that all languages are in correct file
                        for (int i = 3; i < ss.Length; i++)
                        {
                            // Columns from the fourth onward hold languages, column i standing for
                            // language index i - 3; only the first suspect column in a row is
                            // reported.
                            if( (Regex.IsMatch(ss[i], @"\p{IsCyrillic}")) || (Regex.IsMatch(ss[i], @"\p{IsCJKUnifiedIdeographs}")))
                            {
                                if (notAscii.Contains(i - 3))
                                    continue;

                                incorrect += ss[0] + " in file " + source.name + " has an incorrect translation for language: " + (i - 3).ToString() + "\n";
                                break;
                            }
                        }
                    }

                    // Choice rows are held back until the whole file is read, so they can attach
                    // to their base row wherever it appears in that file.
                    if(ss[0].ToLowerInvariant().EndsWith("_choices"))
                    {
                        choiceDialog.Add(newPoint);
                    }
                    else if (!_dialogTranslations.ContainsKey(newPoint.uid))
                    {
                        // The first row for a uid wins; later duplicates are dropped, with a
                        // warning in the editor.
                        _dialogTranslations.Add(newPoint.uid, newPoint);
                    }
                    else
                    {
                        if (Application.isEditor)
                        {
                            WSDebug.LogWarning("File: " + source.name + " - " + count.ToString() + " - Duplicate Dialog ID: " + newPoint.uid);
                        }
                    }
                }

                foreach(DialogTranslation choice in choiceDialog)
                {
                    // Matches on pack, source file and the id with _choices removed, so a choice
                    // row only joins a base row from the same file.
                    var answer = _dialogTranslations.Where(trans => trans.Value.pack == choice.pack && trans.Value.sourceFile == choice.sourceFile && trans.Value.id == choice.id.Replace("_choices",""));
                    if(!answer.Any())
                    {
                        // With no base row, a copy of the choice row becomes its own entry, its
                        // text moved from content to choices and content left empty; with exactly
                        // one base row, the choice text is set on that row instead.
                        DialogTranslation v = new DialogTranslation(choice);
                        v.choices = v.content;
                        v.content = "";
                        v.id = choice.id.Replace("_choices", "");

                        _dialogTranslations.Add(v.uid, v);
                    }
                    else if(answer.Count() > 1)
                    {
                        Debug.Log("Too many matching dialog points for choices with id: " + choice.id);
                    }
                    else
                    {
                        answer.ToArray()[0].Value.choices = choice.content;
                    }
                }

                choiceDialog.Clear();
            }

            if(!string.IsNullOrEmpty(missing) && Application.isEditor)
            {
                Debug.Log("Lacking lines: \n" + missing);
            }

            if (!string.IsNullOrEmpty(incorrect) && Application.isEditor)
            {
                Debug.Log("Wrong Language: \n" + incorrect);
            }
        }

        /// <summary>
        /// Splits text into rows at newlines and into fields at commas, except inside double
        /// quotes, where both are kept as text. Quote characters themselves are dropped, so a
        /// doubled quote produces no quote, and carriage returns are ignored.
        /// </summary>
        public static List<string[]> NewProcessLines(string allText)
        {
            List<string[]> lines = new List<string[]>();
            List<string> words = new List<string>();
            bool doubleQuoteMode = false;

            // Use a StringBuilder so we're not creating lots of strings.
            StringBuilder wordBuilder = new StringBuilder();

            var text = allText;

            for (int i = 0; i < text.Length; i++)
            {
                char currentChar = text[i];
                // A row closed by a newline always gets at least one field, even when the line is
                // empty, so callers can read ss[0].
                if (currentChar == '\n' && !doubleQuoteMode)  // End of the line
                {
                    words.Add(wordBuilder.ToString());
                    lines.Add(words.ToArray());

                    words.Clear();
                    wordBuilder.Length = 0;
                }
                else if (currentChar == ',' && !doubleQuoteMode ) // Word delimiter
                {
                    words.Add(wordBuilder.ToString());

                    wordBuilder.Length = 0;
                }
                else if (currentChar == '\"')                    // Double quote hit, start or end of double quote mode.
                {
                    doubleQuoteMode = !doubleQuoteMode;
                }
                else if (currentChar == '\r')
                {
                    // do nothing with character returns.
                }
                else
                {                                               // Normal character, add it to the current word.
                    wordBuilder.Append(currentChar);
                }
            }
            // If there's still some text left in the builder, finish it off.
            if (wordBuilder.Length > 0)
            {
                // An empty trailing field is not added here, so a,b, at the very end of the text
                // yields [a, b], while a,b, followed by a newline yields [a, b, ""].
                words.Add(wordBuilder.ToString());
            }

            // If the last line doesn't end in an \n, then this will still be here and we need to add it.
            if(words.Count > 0)
            {
                lines.Add(words.ToArray());
            }

            // Example: id,"a,b" followed by a newline and x returns two rows: the first has the
            // fields id and a,b, the second has the single field x. Empty text returns no rows.
            return lines;
        }
    }
}
