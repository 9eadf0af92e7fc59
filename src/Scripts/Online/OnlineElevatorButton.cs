/*
 * Recent-code button: Init stores the elevator and player ID and shows the converted ID, and
 * Clicked passes that ID to the elevator's RecentCodeClicked.
 */
using Dallalor;
using Dallalor.Core;
using TMPro;
using UnityEngine;

namespace Dallalor.Online {
    public class OnlineElevatorButton : MonoBehaviour {
        string _playerID;
        OnlineElevator _elevator;
        [SerializeField] TextMeshProUGUI floorName;

        public void Init(OnlineElevator elevator, string playerID) {
            _playerID = playerID;
            _elevator = elevator;

            floorName.text = Globals.ConvertLootLockerID(playerID);
        }

        public void Clicked() {
            _elevator.RecentCodeClicked(_playerID);
        }
    }
}
