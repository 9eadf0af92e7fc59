/*
 * Counts the level contents whose Item guid matches a guid from trashItems and stores that count,
 * in invariant culture, as the instance setting grove_trash_count.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.World
{
    public class GroveTrashChecker : MonoBehaviour
    {
        [SerializeField] private List<ItemBase> trashItems;

        public void SaveTrashCount()
        {
            List<string> guids = trashItems.Select(t => t.guid).ToList();
            var items = Globals.levelManager.GetLevelContents().Where(g => guids.Contains(g.GetComponent<Item>().guid));
            Globals.instanceSettings.Set("grove_trash_count", items.Count().ToString(CultureInfo.InvariantCulture));
        }
    }
}
