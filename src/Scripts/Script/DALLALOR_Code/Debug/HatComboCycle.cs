using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Script.Player
{
    /// <summary>
    /// Debug tool: steps the player through every hat and hair combination to check how they fit
    /// </summary>
    public class HatComboCycle : MonoBehaviour
    {
        [SerializeField] private ItemList hats;
        [SerializeField] private ItemList hairStyles;
        private int index = -1;

        public void Next()
        {
            index = (index + 1) % (hats.items.Count * hairStyles.items.Count);
            PlayerCustomization customization = Dallalor.Player.Avatar.player0.customization;
            customization.Wear(hairStyles.items[index % hairStyles.items.Count].GetComponent<PlayerWearable>(), false);
            customization.RemoveItem(PlayerWearable.Location.Hat, false);
            customization.Wear(hats.items[index / hairStyles.items.Count].GetComponent<PlayerWearable>(), false);
        }
    }
}
