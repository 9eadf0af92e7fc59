/*
 * Gates an interaction on the player carrying a donation box. When a collider with
 * PlayerInteractDetection enters the trigger, the input receiver and the interact prompt are
 * enabled only if the avatar's inventory holds at least one box, and disabled otherwise. The
 * result stands until the player enters again.
 */
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.World
{
    public class RuinsInteractTrigger : MonoBehaviour
    {
        [SerializeField] private GameObject donationBox;
        private InputReceiver _inputReceiver;
        private InteractPrompt _interactPrompt;

        private void Awake()
        {
            _inputReceiver = GetComponent<InputReceiver>();
            _interactPrompt = GetComponent<InteractPrompt>();
        }

        private void OnTriggerEnter(Collider other)
        {
            var player = other.GetComponent<PlayerInteractDetection>();
            if (player)
            {
                var hasBox = player.avatar.inventory.GetCount(donationBox) >= 1;
                _inputReceiver.enabled = hasBox;
                _interactPrompt.enabled = hasBox;
            }
        }
    }
}
