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
        const string Pack = "LANGUAGE PACK: UI\n"
            + "# a comment line\n"
            + "CoreA_Hello,Hello,Bonjour,Ciao,Hallo,Hola,Privet,Ni hao T,Konnichiwa,Ni hao S,Czesc,Ola,Annyeong\n"
            + "corea_two_lines,\"One, then\\nTwo\",Un\\nDeux\n";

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
            Host.AddResource("LanguagePacks/UI", new TextAsset(Pack));
            Loc.LoadLanguages();

            var expected = new[] { "Hello", "Bonjour", "Ciao", "Hallo", "Hola", "Privet", "Ni hao T", "Konnichiwa", "Ni hao S", "Czesc", "Ola", "Annyeong" };
            foreach (SupportedLanguages language in Enum.GetValues(typeof(SupportedLanguages)))
            {
                Loc.SwitchLanguage(language);
                Assert.Equal(expected[(int)language], Loc.Translate("corea_hello"));
            }

            Loc.SwitchLanguage(SupportedLanguages.English);
            Assert.Equal("Hello", Loc.Translate(" CoreA_Hello\n"));
            Assert.Equal("One, then\nTwo", Loc.Translate("corea_two_lines"));
            Assert.Equal("English string missing", Loc.Translate("corea_no_such_key"));
            Assert.False(Loc.HasTranslation("corea_no_such_key"));

            Loc.SwitchLanguage(SupportedLanguages.Italian);
            Assert.Equal("Italian string missing", Loc.Translate("corea_two_lines"));
        }

        [Fact]
        public void DialogPackLineIsChosenByVillagerThenStyleThenGeneric()
        {
            Host.AddResource("LanguagePacks/UI", new TextAsset(Pack));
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
            Host.AddResource("LanguagePacks/UI", new TextAsset(Pack));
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
