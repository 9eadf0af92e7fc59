using System;
using System.Globalization;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Dialog;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
    public class CoreALocTests : GameTest, IDisposable
    {
        static Villager MakeVillager(string name, DialogStyle style)
        {
            var data = ScriptableObject.CreateInstance<VillagerData>();
            data.name = name;
            data.dialogStyle = style;
            var go = new GameObject(name);
            go.SetActive(false);
            var villager = go.AddComponent<Villager>();
            villager.villagerData = data;
            return villager;
        }

        void IDisposable.Dispose()
        {
            Loc.SwitchLanguage(SupportedLanguages.English);
            Dispose();
        }

        [Fact]
        public void KeyIsTranslatedInEachLanguageAndMissingKeyIsMarked()
        {
            Loc.LoadLanguages();

            Assert.Equal("Continue", Loc.Translate(" Menu_Continue_Game\n"));
            Assert.Equal("Only letters, numbers, spaces and -", Loc.Translate("disallowed_characters"));
            Assert.Equal("You won the fishing tournament!\nHere is your prize.", Loc.Translate("fishing_tournament_topprize"));
            Assert.Equal("English string missing", Loc.Translate("corea_no_such_key"));
            Assert.False(Loc.HasTranslation("corea_no_such_key"));

            Loc.SwitchLanguage(SupportedLanguages.French);
            Assert.Equal("Continuer", Loc.Translate("menu_continue_game"));

            Loc.SwitchLanguage(SupportedLanguages.Italian);
            Assert.Equal("Italian string missing", Loc.Translate("menu_continue_game"));
        }

        [Fact]
        public void DialogPackLineIsChosenByVillagerThenStyleThenGeneric()
        {
            Host.AddResource("DialogPacks/generic", new TextAsset("dialog_id,english,source,french\nhello,Hi,corea_talk,Salut\nhello_choices,Yes,corea_talk,Oui\n"));
            Host.AddResource("DialogPacks/grumpy", new TextAsset("dialog_id,english,source,french\nhello,Hm,corea_talk,Bof\n"));
            Host.AddResource("DialogPacks/coreabob", new TextAsset("dialog_id,english,source,french\nhello,Yo,corea_talk,Wesh\n"));
            Loc.LoadLanguages();
            Loc.SwitchLanguage(SupportedLanguages.French);
            var point = new DialogPoint("hello", "corea_talk", null);

            DialogTranslation generic = Loc.TranslateDialogPoint(point, MakeVillager("Anne", DialogStyle.Shy));
            Assert.Equal("Salut", generic.content);
            Assert.Equal("Oui", generic.choices);
            Assert.Equal("Bof", Loc.TranslateDialogPoint(point, MakeVillager("Gus", DialogStyle.Grumpy)).content);
            Assert.Equal("Wesh", Loc.TranslateDialogPoint(point, MakeVillager("CoreABob", DialogStyle.Grumpy)).content);
            Assert.Equal("French translation missing", Loc.TranslateDialogPoint(new DialogPoint("bye", "corea_talk", null), MakeVillager("Anne", DialogStyle.Shy)).content);
        }

        [Fact]
        public void LanguageIsTakenFromTheSystemCulture()
        {
            Loc.LoadLanguages();
            CultureInfo before = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                Loc.SwitchLanguage();
                Assert.Equal(SupportedLanguages.German, Loc.currentLanguage);

                CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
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
