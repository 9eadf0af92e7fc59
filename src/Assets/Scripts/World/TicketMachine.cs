/*
 * Sells a train ticket to the city. InteractStart shows an out-of-order sign when the player's
 * home is unset or "izakaya" or the city isn't unlocked; otherwise it opens the ticket UI with the
 * city button selected. BuyTicket then checks cash, takes the price, spawns the train and removes
 * the interact prompt, and each of its paths ends in CloseUI. InteractStart must run before
 * BuyTicket or CloseUI, because it fetches the InputReceiver both use.
 */
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using UnityEngine;

namespace Dallalor.World
{
    public class TicketMachine : MonoBehaviour
    {
        [SerializeField] private GameObject trainPrefab;
        private TrainController train;
        [SerializeField] private Transform trainSpawnLocator;
        [SerializeField] private GameObject ticketUI;
        [SerializeField] private GameObject cityButton;
        [SerializeField] private int cityPrice;
        [SerializeField] private TMPro.TextMeshProUGUI cityTicketPriceText;
        private InputReceiver _inputReceiver;
        [SerializeField] private GameObject messagePrefab;
        private GameObject message;
        [SerializeField] private GameObject outOfOrderSign;

        private void Start()
        {
            ticketUI.SetActive(false);
            outOfOrderSign.SetActive(false);
        }

        public void SpawnTrain()
        {
            var tGo = Instantiate(trainPrefab, trainSpawnLocator.position, Quaternion.identity);
            train = tGo.GetComponent<TrainController>();
        }


        public void InteractStart()
        {
            cityTicketPriceText.text = cityPrice + Loc.GetSpriteCodeFor("currency_normal");

            _inputReceiver = GetComponent<InputReceiver>();

            // A player_home of "null" is treated as having no home.
            if (Globals.instanceSettings.Get("player_home") == "izakaya" ||
                Globals.instanceSettings.Get("player_home") == "null" ||
                Globals.instanceSettings.Get("city_unlocked") != "true")
            {
                // With a gamepad the cursor stays hidden while the sign is shown.
                if (!Globals.gamePadMode)
                {
                    Globals.gameCursor.visible = true;
                }

                outOfOrderSign.SetActive(true);
            }
            else
            {
                // Once a train has been spawned, the machine closes at once instead of selling
                // again.
                if (train)
                {
                    CloseUI();
                    return;
                }

                ticketUI.SetActive(true);

                // Selecting the city button gives gamepad navigation a starting point.
                FindObjectOfType<UnityEngine.EventSystems.EventSystem>().SetSelectedGameObject(cityButton);

                Globals.gameCursor.visible = true;

                ticketUI.GetComponent<AppearAnimation>().Show();
            }
        }

        public void BuyTicket()
        {
            // A visible out-of-order sign means no ticket can be sold, so the button only closes
            // the UI.
            if (outOfOrderSign.activeInHierarchy)
            {
                CloseUI();
                return;
            }

            var avatar = _inputReceiver.avatar;

            if (avatar.inventory.GetCash() < cityPrice)
            {
                // Only one cash message exists at a time; a second failed purchase while it is
                // shown adds nothing.
                if (!message)
                {
                    message = Instantiate(messagePrefab);
                    message.GetComponent<Message>().Show(Loc.Translate("not_enough_cash"));
                }

                CloseUI();
                return;
            }

            avatar.inventory.TakeCash(cityPrice);

            SpawnTrain();

            // Removing the prompt stops any further interaction with this machine after a sale.
            Destroy(GetComponent<InteractPrompt>());

            CloseUI();
        }

        public void CloseUI()
        {
            outOfOrderSign.SetActive(false);
            _inputReceiver.avatar.StopAllInteraction();
            ticketUI.SetActive(false);

            Globals.gameCursor.visible = false;
        }
    }
}
