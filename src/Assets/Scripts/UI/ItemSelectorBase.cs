/*
 * Base for item pickers that leaves the selection callbacks to subclasses and tracks which items
 * the player has seen, storing "true" in a SettingsList under each item's guid and under
 * storeName.
 */
using UnityEngine;
using Dallalor.Core.DataObjects;
using Dallalor.Core;

namespace Dallalor.UICore
{
    public abstract class ItemSelectorBase : MonoBehaviour
    {
        [HideInInspector] public ContentManager contentManager;

        [Header("Stores")]
        [SerializeField] protected SettingsList storeTracker;
        [SerializeField] string storeName;

        public abstract void NewSelection(Object selection);
        public abstract void Selected(Object selection);
        
        public virtual void Selected(Object selection, bool hidePanel)
        {

        }

        public virtual void RightClicked(Object selection)
        {

        }

        public virtual void ConfirmPressed()
        {

        }

        public void SeenItem(UI_Item item)
        {
            storeTracker.Set(item.GetObject().GetComponent<Item>().guid, "true");
            item.newItemIcon.SetActive(false);
        }

        public bool HasSeenItem(UI_Item item)
        {
            string itemGuid = item.GetObject().GetComponent<Item>().guid;

            // Until SetStoreSeen marks the store, every item queried is recorded as seen, its
            // new-item icon is hidden, and true is returned.
            if (storeTracker.Get(storeName) != "true")
            {
                this.SeenItem(item);
                return true;
            }

            return storeTracker.Get(itemGuid) == "true";
        }

        protected void SetStoreSeen()
        {
            storeTracker.Set(storeName, "true");
        }
    }
}
