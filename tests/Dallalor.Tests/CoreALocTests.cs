/*
 * Checks Loc's key lookup per language, its placeholder for missing keys and translations, its
 * choice of dialog-pack line by villager, and its choice of language from the system UI culture.
 * TownVillagers writes an instance save and a villagers save into slot 01, then loads the town on
 * the current engine run. It returns a lookup that finds each resident's Villager by name. The
 * explicit Dispose puts the language back to English before GameTest's own Dispose runs, so a
 * language switched in one test does not carry into the next.
 */
using System;
using System.Globalization;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Example;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
    public class CoreALocTests : GameTest, IDisposable
    {
        /// <summary>The start's residents walking in its town, continued moments after they were seen there.</summary>
        static Func<string, Villager> TownVillagers(params string[] names)
        {
            // Each entry is keyed by the villager's name and placed in Town with movingStatus
            // Done, so the town load has every named resident there.
            var seen = new SerializableDictionary<string, VillagerSaveData>();
            foreach (string name in names)
                seen.Add(name, new VillagerSaveData { unlocked = true, home = name + "_house", movingStatus = VillagerSaveData.MovingStatus.Done, lastLocation = Scenes.Town, lastLocationTime = 1,
                    relationships = { new Relationship("player") { strength = 1f } } });
            // Written as key/value pairs, which WriteSave reads two at a time: day 12, time 600,
            // setup complete and izakaya visited.
            CoreAMenu.WriteSave("instance", "day", "12", "time", "600", "initial_setup_status", "complete", "visited_izakaya", "true");
            CoreAMenu.WriteSaveData("villagers", seen);
            // fresh: false skips Host.Reset, so any dialog packs added with Host.AddResource
            // before this call survive the load.
            CoreAMenu.Town(fresh: false);
            // The scene is searched on every call, and First throws if no villager has that name.
            return name => UnityEngine.Object.FindObjectsOfType<Villager>().First(v => v.villagerData.name == name);
        }

        void IDisposable.Dispose()
        {
            // The current language is global state, so the French and Italian switches below would
            // otherwise leak into later tests.
            Loc.SwitchLanguage(SupportedLanguages.English);
            Dispose();
        }

        [Fact]
        public void KeyIsTranslatedInEachLanguageAndMissingKeyIsMarked()
        {
            Loc.LoadLanguages();

            // The lookup ignores case and surrounding whitespace: a leading space, a trailing
            // newline and capitals still find menu_continue_game.
            Assert.Equal("Continue", Loc.Translate(" Menu_Continue_Game\n"));
            Assert.Equal("Only letters, numbers, spaces and -", Loc.Translate("disallowed_characters"));
            Assert.Equal("You won the fishing tournament!\nHere is your prize.", Loc.Translate("fishing_tournament_topprize"));
            // An unknown key yields "<language> string missing" instead of the key itself, and
            // HasTranslation reports it as absent.
            Assert.Equal("English string missing", Loc.Translate("corea_no_such_key"));
            Assert.False(Loc.HasTranslation("corea_no_such_key"));

            Loc.SwitchLanguage(SupportedLanguages.French);
            Assert.Equal("Continuer", Loc.Translate("menu_continue_game"));

            Loc.SwitchLanguage(SupportedLanguages.Italian);
            // A language column with no entry for a known key gets the same kind of placeholder,
            // named after that language.
            Assert.Equal("Italian string missing", Loc.Translate("menu_continue_game"));
        }

        [Fact]
        public void DialogPackLineIsChosenByVillagerThenStyleThenGeneric()
        {
            // The packs are CSV with a source column; the hello_choices row supplies the choices
            // text for the hello point.
            Host.AddResource("DialogPacks/generic", new TextAsset("dialog_id,english,source,french\nhello,Hi,corea_talk,Salut\nhello_choices,Yes,corea_talk,Oui\n"));
            Host.AddResource("DialogPacks/grumpy", new TextAsset("dialog_id,english,source,french\nhello,Hm,corea_talk,Bof\n"));
            Host.AddResource("DialogPacks/excited", new TextAsset("dialog_id,english,source,french\nhello,Wow,corea_talk,Ouah\n"));
            Host.AddResource("DialogPacks/builder", new TextAsset("dialog_id,english,source,french\nhello,Yo,corea_talk,Wesh\n"));
            Func<string, Villager> villager = TownVillagers("Aiko", "Builder", "Carpenter"); // shy, excited and grumpy
            Loc.LoadLanguages();
            Loc.SwitchLanguage(SupportedLanguages.French);
            var point = new DialogPoint("hello", "corea_talk", null);

            // No pack matches Aiko's name or style here, so the generic pack answers.
            DialogTranslation generic = Loc.TranslateDialogPoint(point, villager("Aiko"));
            Assert.Equal("Salut", generic.content);
            Assert.Equal("Oui", generic.choices);
            Assert.Equal("Bof", Loc.TranslateDialogPoint(point, villager("Carpenter")).content);
            // Builder has both its own pack and an excited style pack; the pack named after the
            // villager wins, giving "Wesh" rather than "Ouah".
            Assert.Equal("Wesh", Loc.TranslateDialogPoint(point, villager("Builder")).content);
            // An id that no pack holds gives the French placeholder, not an English line.
            Assert.Equal("French translation missing", Loc.TranslateDialogPoint(new DialogPoint("bye", "corea_talk", null), villager("Aiko")).content);
        }

        [Fact]
        public void LanguageIsTakenFromTheSystemCulture()
        {
            Loc.LoadLanguages();
            // CurrentUICulture is ambient for the thread, so it is restored in finally even when
            // an assertion fails.
            CultureInfo before = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                Loc.SwitchLanguage();
                Assert.Equal(SupportedLanguages.German, Loc.currentLanguage);

                CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
                // The region counts here: zh-TW maps to TraditionalChinese, not simply to Chinese.
                Loc.SwitchLanguage();
                Assert.Equal(SupportedLanguages.TraditionalChinese, Loc.currentLanguage);
            }
            finally
            {
                CultureInfo.CurrentUICulture = before;
            }
        }
    }
}
