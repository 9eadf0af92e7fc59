/*
 * Blueprint picker with two callers: a MakerChooser starting a new design, or a Maker changing the
 * blueprint of the design in progress. Only one of the two is set at a time, and Selected closes
 * the picker and hands the blueprint to whichever one it is.
 */
using Dallalor.Core;
using Dallalor.UICore;
using Rewired.Components;
using UnityEngine;
using UnityEngine.EventSystems;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Maker {
    public class BlueprintSelector : ItemSelectorBase {
        [SerializeField] UI_ItemSelector ui;
        [SerializeField] ItemList blueprints;

        MakerChooser chooser;
        Maker maker;
        GameObject selected;

        // Choosing the blueprint of a new design
        public void Show(MakerChooser chooser) {
            this.chooser = chooser;
            // The other caller is cleared so Selected takes the right branch.
            maker = null;
            Open();
        }

        // Changing the blueprint of the design being made
        public void Show(Maker maker) {
            this.maker = maker;
            chooser = null;
            Open();
        }

        void Open() {
            // Nothing is selected until NewSelection runs, so ConfirmPressed does nothing on a
            // fresh open.
            selected = null;
            ui.Show(gameObject, blueprints);
        }

        public override void NewSelection(Object selection) {
            selected = selection as GameObject;
            ui.UpdateSelectionUI();
        }

        public override void Selected(Object selection) {
            GameObject blueprint = selection as GameObject;
            // A selection that is not a GameObject is ignored and the picker stays open.
            if (!blueprint) return;

            gameObject.SetActive(false);
            Avatar.player0.StopInteraction(gameObject);

            if (chooser) {
                chooser.NewFrom(blueprint);
                return;
            }

            maker.creation.SetupBlueprint(blueprint);
            maker.HoverUI(false, gameObject);
            // Back in the maker, the left mouse button maps to the "maker click left" action and
            // the EventSystem stops sending navigation events.
            FindObjectOfType<PlayerMouse>().leftButton.actionName = "maker click left";
            FindObjectOfType<EventSystem>().sendNavigationEvents = false;
        }

        public override void ConfirmPressed() {
            if (selected) Selected(selected);
        }
    }
}
