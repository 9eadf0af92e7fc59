/*
 * Opens the building properties UI when the avatar behind the input receiver interacts with a
 * house whose status is "complete"; in any other state nothing happens. The new UI object gets the
 * house and is passed to the avatar's InteractWith.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.Building;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class HouseInteraction : MonoBehaviour
    {
        InputReceiver inputReceiver;
        [SerializeField] private House house;
        Avatar interactor;

        [SerializeField] private GameObject propertiesUIPrefab;

        private void Start()
        {
            inputReceiver = GetComponent<InputReceiver>();
        }

        public void Interact()
        {
            interactor = inputReceiver.avatar;

            if (house.status == "complete")
            {
                GameObject propertyObject = Instantiate(propertiesUIPrefab);
                propertyObject.GetComponent<UI_BuildingProperties>().house = house;

                interactor.InteractWith(propertyObject);
                return;
            }
        }
    }
}
