using System.Collections.Generic;
using UnityEngine;

using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

using Dallalor.Crafting;

namespace Dallalor.Online
{

    [CreateAssetMenu(fileName = "Letter", menuName = "Wonderville/Letter Object", order = 1)]
    public class LetterObject : ScriptableObject
    {

        public string id = "";

        public LetterBase letter;

        //  The reward to give to the player when they open this letter.
        public List<GameObject> attachments;

        //  If this letter can even be opened.
        public List<SettingCheck> unlockConditions;

        public List<StringValueInt> statsRequired;

        public GameObject unlockRequired;

        // if the gameobject has a crafting unlock, then that unlock is used here
        public GameObject unlockAvailable;

        public bool translateContent = true;

        /// <summary>
        /// Every check must pass. Empty lists and unset objects pass, so a letter with no
        /// conditions at all is unlocked.
        /// </summary>
        public bool IsUnlocked(SettingsList instanceSettings)
        {

            foreach(SettingCheck check in unlockConditions)
            {
                if(!instanceSettings.Check(check))
                {
                    return false;
                }
            }

            foreach(StringValueInt stat in statsRequired)
            {
                // A stat equal to the required value passes: needing 5, a stat of 5 unlocks and 4
                // does not.
                if(GameStats.GetStat(stat.key.value).value < stat.value)
                {
                    return false;
                }
            }

            if(unlockRequired && !Avatar.player0.HasUnlocked(unlockRequired))
            {
                return false;
            }
            
            if(unlockAvailable)
            {
                CraftableInfo info = unlockAvailable.GetComponent<CraftableInfo>();
                if(info)
                {
                    //  Check if it is available to be unlocked
                    if(!info.AvailableForUnlock())
                    {
                        return false;
                    }
                }
                else
                {
                    // A missing CraftableInfo only logs a warning and does not block the letter.
                    WSDebug.LogWarning("Checking unlock availability on Letter: " + id + " failed. Missing CraftableInfo component", null);
                }

            }

            return true;
        }
    }
}
