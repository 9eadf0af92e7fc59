/*
 * Serializable container for a location's saved items and level item settings, stamped with the
 * running application's version when constructed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Core
{
    [System.Serializable]
    public class GameLocationContents
    {
        public string versionNumber;
        public List<GameLocationItem> contents;
        public List<LevelItemSettingsSaveData> levelItemSettings;

        public GameLocationContents()
        {
            versionNumber = Application.version;
            contents = new List<GameLocationItem>();
        }
    }
}
