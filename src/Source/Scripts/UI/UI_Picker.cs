/*
 * Unity UI components for item pickers: info panels that describe a selected piece pack or seed,
 * item buttons that pass clicks, hovers and drags on to an ItemSelectorBase, and UI_ItemSelector,
 * which builds one button per item of an ItemList after filtering. A caller calls
 * UI_ItemSelector.Show, which records the selector, content manager, type filters and hidden guids
 * and then calls RefreshList, which destroys the old buttons and instantiates a prefab for each
 * item that passes every filter. Selecting a button calls back into the selector's NewSelection
 * and into UI_ItemSelector, which moves the EventSystem selection, maps the selected button back
 * to its item through _buttonLookup and shows that item in the info panel holder. Left and right
 * clicks are deferred to the end of the frame before the selector is told.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Dallalor.Player;
using Dallalor.Maker;
using Dallalor.Core;
using Dallalor.Crafting;
using Dallalor.Gardening;
using Dallalor.Core.DataObjects;
using Dallalor.World;
using Dallalor.Equipment;
using System.Globalization;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UICore {
    /// <summary>
    /// Shows one thumbnail for each piece in the selected ItemUnlockPack, and shows a single
    /// material image only when every piece has the same resource cost; otherwise it shows the
    /// mixed-resource message.
    /// </summary>
    public class UI_InfoPanelPiecePack : UI_InfoPanel
    {
    	/// <summary>
    	/// Thumbnails created by the previous Show; they are destroyed at the start of the next
    	/// call so thumbnails don't pile up in piecesArea.
    	/// </summary>
    	List<GameObject> uis = new List<GameObject>();
    	[SerializeField]
    	RawImage piecePrefab;
    	[SerializeField]
    	Transform piecesArea;
    
    	[SerializeField]
    	RawImage materialUsed;
    	[SerializeField]
    	GameObject mixedResourceMessage;
    
        public override void Show(GameObject selected, Avatar avatar) {
            base.Show(selected, avatar);
            
    		
    		// Show expects selected to carry an ItemUnlockPack; its pieces list drives the
    		// thumbnails and the material check below.
    		ItemUnlockPack itemPack = selected.GetComponent<ItemUnlockPack>();
    		// The tag is on when the avatar has unlocked the pack or the pack is marked as
    		// unlocked from the start.
    		if (unlockedTag)
    			unlockedTag.SetActive(avatar.HasUnlocked(selected) || itemPack.unlockedFromStart);
            foreach(GameObject ui in uis)
            	GameObject.Destroy(ui);
            uis = new List<GameObject>();
           	
           	// Enabled before Instantiate so each copy is created active.
           	piecePrefab.gameObject.SetActive(true);
            
            // Distinct resource cost objects across all pieces; for pieces costing wood, wood and
            // stone it ends with two entries, which leads to the mixed message.
            List<GameObject> resourcesForAll = new List<GameObject>();
            foreach(GameObject piece in itemPack.pieces)
            {
            	RawImage pieceUI = GameObject.Instantiate(piecePrefab, piecesArea);
            	ItemBase pieceInfo = piece.GetComponent<ItemBase>();
            	pieceUI.texture = pieceInfo.thumbnail;
            	uis.Add(pieceUI.gameObject);
            	if (!resourcesForAll.Contains(pieceInfo.GetResourceCost()))
            		resourcesForAll.Add(pieceInfo.GetResourceCost());
            }
            // Hidden again once all pieces are cloned.
            piecePrefab.gameObject.SetActive(false);
            // Forces the layout group to place the new thumbnails now instead of on the next
            // layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(piecesArea as RectTransform);
            // Price is the currency sprite code, a space, then the selected item's price.
            if (priceText)
    			priceText.text = Loc.GetSpriteCodeFor("currency_normal") + " " + selected.GetComponent<ItemBase>().price.ToString();
           	// Exactly one distinct resource shows its thumbnail; a pack with no pieces (count 0)
           	// or with two or more resources takes the mixed branch.
           	if (resourcesForAll.Count == 1)
            {
            	mixedResourceMessage.SetActive(false);
    			materialUsed.texture = resourcesForAll[0].GetComponent<ItemBase>().thumbnail;
    			materialUsed.gameObject.SetActive(true);
            }
            else
            {
            	mixedResourceMessage.SetActive(true);
            	materialUsed.gameObject.SetActive(false);
            }
        }
    }
    
    /// <summary>
    /// Fills grow time, produce image, season icons and planting area icon for a Seed; the plant,
    /// flower and tree checks run in that order, and a later match overwrites fields set by an
    /// earlier one.
    /// </summary>
    public class UI_InfoPanelSeed : UI_InfoPanel
    {
    	[SerializeField]
    	TextMeshProUGUI growDaysText;
    	[SerializeField]
    	RawImage produceImage;
    
    	[SerializeField]
    	Texture2D randomSeedIcon;
    	
    	[SerializeField]
    	Sprite holeIcon;
    	[SerializeField]
    	Sprite patchIcon;
    	[SerializeField]
    	Image plantAreaIcon;
    	
    	[Header("Seasons")]
    	[SerializeField]
    	GameObject seasonsPanel;
    	[SerializeField]
    	List<Image> seasonIcons;
    	
        public override void Show(GameObject selected, Avatar avatar) {
            base.Show(selected, avatar);
            
    		// Hidden by default; only a PlantBase, or a tree with at least one active season,
    		// turns it back on.
    		seasonsPanel.SetActive(false);
    		Seed seed = selected.GetComponent<Seed>();
    		if (!seed.randomPlant)
    		{
    			//plant
    			PlantBase plantInfo = seed.plant.GetComponent<PlantBase>();
    			if (plantInfo)
    			{
    				// harvestAge is formatted with the invariant culture and followed by the
    				// translated "days_duration" label.
    				growDaysText.text = plantInfo.harvestAge.ToString(CultureInfo.InvariantCulture) + " " + Loc.Translate("days_duration");
    				produceImage.texture = ContentManager.manager.GetThumbnail(plantInfo.produce);
    				seasonsPanel.SetActive(true);
    				// Indices 0 to 3 are cast to Season and used to index seasonIcons, so the list
    				// needs at least four icons in Season order.
    				for (int i =0; i < 4; i++)
    				{
    					if (!plantInfo.activeSeasons.Contains((Season)i))
    						seasonIcons[i].gameObject.SetActive(false);
    					else
    						seasonIcons[i].gameObject.SetActive(true);
    				}
    				
    			}
    			//flower
    			FlowerBase flowerInfo = seed.plant.GetComponent<FlowerBase>();
    			// Flowers use growTime, and their produce image is the thumbnail of the plant
    			// prefab itself.
    			if (flowerInfo)
    			{
    				growDaysText.text = flowerInfo.growTime.ToString(CultureInfo.InvariantCulture) + " " + Loc.Translate("days_duration");
    				produceImage.texture = ContentManager.manager.GetThumbnail(seed.plant);
    			}
    			
    			//tree
    			TreeComponent treeInfo = seed.plant.GetComponentInChildren<TreeComponent>();
    			if (treeInfo)
    			{
    				// A tree with no active seasons hides the panel even if a PlantBase check
    				// above had shown it.
    				if (treeInfo.activeSeasons.Count == 0)
    					seasonsPanel.SetActive(false);
    				else
    				{
    					seasonsPanel.SetActive(true);
    					for (int i =0; i < 4; i++)
    					{
    						if (!treeInfo.activeSeasons.Contains((Season)i))
    							seasonIcons[i].gameObject.SetActive(false);
    						else
    							seasonIcons[i].gameObject.SetActive(true);
    					}
    				}
    				
    			}
    		}
    		else
    		{
    			// Random seeds have no single plant, so a fixed icon is shown.
    			produceImage.texture = randomSeedIcon;
    			growDaysText.text = Loc.Translate("???");
    		}
    		
    		// Patch is the default icon; only the Hole ground type switches it.
    		plantAreaIcon.sprite = patchIcon;
    		if (seed.groundType == PlantingArea.Type.Hole)
    			plantAreaIcon.sprite = holeIcon;
    		// For random seeds this replaces the "???" text set above, so "mixed" is what ends up
    		// shown.
    		if (seed.randomPlant)
    			growDaysText.text = Loc.Translate("mixed");
        }
    }
    
    /// <summary>
    /// A button for one item GameObject; Init links it to the ItemSelectorBase that handles picks
    /// and to the UI_ItemSelector that owns it.
    /// </summary>
    public class UI_Item : UI_Button
    {	
    	/// <summary>
    	/// When true, hovering selects the button and leaving it deselects, so mouse hover drives
    	/// the info panel.
    	/// </summary>
    	[SerializeField]
    	bool selectOnHover = true;
    	protected ItemSelectorBase selector;
        protected UI_ItemSelector ui;
        /// <summary>
        /// The item this button stands for; returned by GetObject and matched by the selector's
        /// lookups.
        /// </summary>
        protected GameObject myObject;
    
    	[Header("Item")]
    	public RawImage iconImage;
        public TextMeshProUGUI amountText;
        
        [SerializeField]
        GameObject itemNameArea;
        [SerializeField]
        TextMeshProUGUI itemName;
        
        [SerializeField]
        bool showName;
        [SerializeField]
        bool hideTooltip;
        [SerializeField]
        bool onlyLeftClick;
        
        protected RectTransform myRect;
        
        [SerializeField]
        bool gamePadScrollToOnSelect;
    	
    	[SerializeField]
    	[Tooltip("Special case toggle for configuring the CraftableListItem component for the Carpenter Store")]
    	bool initialiseCraftingItem;
        public GameObject unlockTick;
        public GameObject newItemIcon;
    
    	[Header("Selected / Toggle Visualisation")]
    	[SerializeField]
    	protected List<GameObject> shownOnSelectedToggle;
    	
        /// <summary>
        /// selector is set before SetObject because SetObject reads selector.contentManager to find
        /// the thumbnail; hover visuals and selected-toggle visuals are then cleared so a new
        /// button starts unhighlighted.
        /// </summary>
        public virtual void Init(GameObject correspondingObj, string guid, ItemSelectorBase selector, UI_ItemSelector ui)
        {
            if (initialiseCraftingItem)
        	    GetComponent<CraftableListItem>().InitAsShopItem(correspondingObj);
            this.selector = selector;
            SetObject(correspondingObj, guid);
            if (itemName != null && showName)
            {
            	// Blueprints are named from the key "bp_" plus their id, so id "chair" looks up
            	// "bp_chair".
            	MakerBlueprint bpi = correspondingObj.GetComponent<MakerBlueprint>();
            	if (bpi)
            		SetText(Loc.Translate("bp_"+bpi.id));
            	else
                	SetText( Loc.Translate(correspondingObj) );
            }
            	
            this.ui = ui;
            
            foreach (GameObject visibleObject in hoverVisible)
                visibleObject.SetActive(false);
            
            // Cached for ScrollToCenter in Select.
            myRect = GetComponent<RectTransform>();
            SetSelectedToggleVisible(false);
        }
        
        public GameObject GetObject()
        {
            return myObject;
        }
        
        /// <summary>
        /// With a selector that has a content manager, the thumbnail comes from GetThumbnail;
        /// otherwise it is loaded from Resources at "Thumbnails/" plus the guid. A null texture
        /// leaves the current icon in place.
        /// </summary>
        public void SetObject(GameObject newObject, string guid)
        {
            myObject = newObject;
            ContentManager contentMan = null;
            if (selector)
            	contentMan = selector.contentManager;
            Texture2D tex;
            if (!contentMan)
            	tex = Resources.Load("Thumbnails/" + guid) as Texture2D;
            else
            	tex = selector.contentManager.GetThumbnail(newObject);
            if (tex != null)
            	if (iconImage)
                	iconImage.texture = tex;
        }
        
        public virtual void SetTexture(Texture2D tex)
        {
        	if (iconImage)
            	iconImage.texture = tex;
        }
        
        public virtual void SetAmount(int amount)
        {
        	// The invariant culture keeps the number free of locale grouping, so 1200 shows as
        	// "1200".
        	amountText.text = amount.ToString(CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// With no selector it logs an error and does nothing. Null event data counts as a left
        /// click. With onlyLeftClick any pointer button acts as left; otherwise only the right
        /// button triggers the right-click path, and other buttons are ignored.
        /// </summary>
        public override void Clicked(BaseEventData data)
        {
            if (selector == null)
            {
                Debug.LogError("Click: Selector missing!", gameObject);
                return;
            }
            
            if (data == null)
            {
            	ClickedLeft();
            	return;
            }
            
            PointerEventData p = data as UnityEngine.EventSystems.PointerEventData;
            
            if (p.button == 0 || onlyLeftClick)
            {
                ClickedLeft();                
            }
            else if (p.button == PointerEventData.InputButton.Right)
            {
                ClickedRight();
            }
        }
        
        public override void ClickedLeft()
        {
			base.ClickedLeft();
            // The base handling runs first, then the deferred selection.
            StartCoroutine(DelayClicked());
        }
        
        public override void ClickedRight()
        {
        	base.ClickedRight();
        	StartCoroutine(DelayRightClicked());
        }
        
        /// <summary>
        /// The click sound plays at once. After the end of the frame, NewSelection runs before
        /// Selected, so the selector's current selection is already this item when it handles the
        /// pick.
        /// </summary>
        System.Collections.IEnumerator DelayClicked()
        {
        	FMODUnity.RuntimeManager.PlayOneShot(SFX_click, transform.position);
        	yield return new WaitForEndOfFrame();
            	selector.NewSelection(myObject);
            	selector.Selected(myObject);
        }
        
        /// <summary>
        /// Same order as DelayClicked, but it finishes with RightClicked.
        /// </summary>
        System.Collections.IEnumerator DelayRightClicked()
        {
        	FMODUnity.RuntimeManager.PlayOneShot(SFX_click, transform.position);
        	yield return new WaitForEndOfFrame();
            	selector.NewSelection(myObject);
            	selector.RightClicked(myObject);
        }
    
        /// <summary>
        /// Shows the translated item name as a tooltip unless hideTooltip is set, selects the
        /// button when hover selection is on, and shows the hover visuals.
        /// </summary>
        public override void HoverEnter()
        {
            if (!hideTooltip)
            	Globals.ShowTooltip( Loc.Translate(myObject), gameObject);
            if (selectOnHover)
            {
                Select(true);
            }
            
            foreach (GameObject ui in hoverVisible)
                ui.SetActive(true);
        }
    
        /// <summary>
        /// Select(true) tells the selector, moves the EventSystem selection to this button,
        /// refreshes the info panel and, in gamepad mode, can scroll the button into view;
        /// Select(false) only hides the hover visuals before calling the base.
        /// </summary>
        public override void Select(bool on_off)
        {
			if (on_off)
			{
				if (selector)
            		selector.NewSelection(myObject);
            	if (ui)
            	{
                	ui.SelectButtonFor(myObject);
                	// UpdateSelectionUI reads the EventSystem's current selection, so it has to
                	// run after SelectButtonFor.
                	ui.UpdateSelectionUI();
                	if (gamePadScrollToOnSelect && Globals.gamePadMode)
                		ui.scrollRect.ScrollToCenter(myRect);
            	}
			}
            
            foreach (GameObject ui in hoverVisible)
                ui.SetActive(on_off);
			base.Select(on_off);
        }
    
        /// <summary>
        /// Only buttons that select on hover deselect on exit; click-selected buttons stay
        /// selected.
        /// </summary>
        public override void HoverExit()
        {
            if (!hideTooltip)
            	Globals.HideTooltip(gameObject);
            foreach (GameObject ui in hoverVisible)
                ui.SetActive(false);
            if (selectOnHover)
            {
                Select(false);
            }
        }
        
        public virtual void SetAvailable(bool available)
        {
        	// Unavailable items are drawn at 20% alpha; the white tint keeps the texture's own
        	// colours.
        	iconImage.color = new Color(1f, 1f, 1f, available ? 1f : 0.2f);
        }
        
        /// <summary>
        /// StartDrag and EndDrag only work when the selector is a MakerPieceSelector.
        /// </summary>
        public void StartDrag()
        {
        	(selector as MakerPieceSelector).Dragged(myObject);
        }
        
        public void EndDrag()
        {
        	(selector as MakerPieceSelector).Dropped();
        }
        
        public void SetNameText(string text)
        {
            itemName.text = text;
            // Setting a name also reveals the name area.
            itemNameArea.SetActive(true);
        }
        
        public void SetSelectedToggleVisible(bool visible)
        {
        	foreach (GameObject o in shownOnSelectedToggle)
        		o.SetActive(visible);
        }
    }
    
    /// <summary>
    /// Button for a saved design, identified by a file id and a preview texture, which talks to an
    /// ExistingDesignSelector; its own Init sets only the id, the texture and that selector.
    /// </summary>
    public class UI_ItemExistingCreation : UI_Item
    {
    	ExistingDesignSelector designSelector;
        string fileGuid;
        
        Texture2D tex;
        /// <summary>
        /// Runs the base hover first, then previews this design's texture and resets the inherited
        /// animation value and selected flag.
        /// </summary>
        public override void HoverEnter()
        {
            base.HoverEnter();
            designSelector.NewSelection(tex);
            animP = 0f;
            selected = true;
        }
        
		public void Init(string id, Texture2D tex, Dallalor.Maker.ExistingDesignSelector designSelector)
		{
			fileGuid = id;
			iconImage.texture = this.tex = tex;
			this.designSelector = designSelector;
		}
		
		/// <summary>
		/// Passes the stored file id, not the GameObject, to the design selector.
		/// </summary>
		public void Clicked()
		{
			designSelector.Selected(fileGuid);
		}
		
        /// <summary>
        /// Fully replaces the base Select: true previews the texture and shows hover visuals, false
        /// hides them and clears selected.
        /// </summary>
        public override void Select(bool on_off)
        {
			if (on_off)	
			{
				designSelector.NewSelection(tex);
				animP = 0f;
				selected = true;
				foreach (GameObject ui in hoverVisible)
					ui.SetActive(true);
				return;
			}
            
            foreach (GameObject ui in hoverVisible)
                ui.SetActive(on_off);
            
            selected = false;
        }
    }
    
    public class UI_ItemPiecePack : UI_Item
    {
    	[SerializeField]
    	List<RawImage> pieceThumbs;
    	[SerializeField]
    	RawImage materialThumb;
    	
		/// <summary>
		/// Fills the fixed thumbnail slots in order; with 4 slots and 2 pieces, slots 2 and 3 are
		/// hidden, and pieces beyond the number of slots are not shown.
		/// </summary>
		public override void Init(GameObject correspondingObj, string guid, ItemSelectorBase selector, UI_ItemSelector ui)
		{
			base.Init(correspondingObj, guid, selector, ui);
			ItemUnlockPack packInfo = correspondingObj.GetComponent<ItemUnlockPack>();
			
			for (int i = 0; i < pieceThumbs.Count; i++)
			{
				if (i >= packInfo.pieces.Count)
				{
					pieceThumbs[i].gameObject.SetActive(false);
				}
				else
				{
					pieceThumbs[i].texture = Globals.contentManager.GetThumbnail(packInfo.pieces[i]);
				}
			}
		}
    }
    
    /// <summary>
    /// Builds and tracks the item buttons for an ItemList and links EventSystem selection to the
    /// item shown in the info panel.
    /// </summary>
    public class UI_ItemSelector : MonoBehaviour {
    
        [SerializeField] protected GameObject itemUIPrefab;
        [SerializeField] private UI_InfoPanelHolder _infoPanelHolder;
        
        protected List<GameObject>[] buttonColumns;
        [HideInInspector] public List<UI_Item> allButtons;
        
        
        /// <summary>
        /// Maps each button GameObject to its UI_Item; GetSelectedItem uses it to turn the
        /// EventSystem selection into an item.
        /// </summary>
        private Dictionary<GameObject, UI_Item> _buttonLookup;
        protected ItemListCollection thingsToShow;
        protected ItemList currentList;
        [SerializeField] protected GameObject itemPanel;
        private List<string> selectionGUIDs = new List<string>();
        /// <summary>
        /// Variant strings to show; Show copies them, and SetupTypes moves any "not " entries into
        /// notTypes.
        /// </summary>
        protected List<string> types;
        /// <summary>
        /// Item.Type filter, used by FitsType only when types is empty.
        /// </summary>
        protected List<Item.Type> itemTypes;
        private List<string> notTypes;
        
        [HideInInspector] public ContentManager contentManager;

        public bool showBlueprints = false;
        
        protected ItemSelectorBase selector;
        [SerializeField]
        bool useCraftInfoForUnlockCheck;
    	[Header("Other")]
    	[SerializeField]
    	List<GameObject> hiddenObjects;
    	/// <summary>
    	/// Guids of hiddenObjects, rebuilt on each Show and skipped by RefreshList.
    	/// </summary>
    	List<string> hiddenGuids;
    	[HideInInspector]
        public Avatar avatar;
        EventSystem _eventSystem;
        
        public ScrollRect scrollRect;
        
        [SerializeField] bool showUnlockedTick;
        [SerializeField] bool highlightNewItems;
        
        /// <summary>
        /// Compared with CraftableInfo.limitToShopID to keep shop-specific items out of other
        /// lists.
        /// </summary>
        [SerializeField] string listID;
        [SerializeField] bool ignoreListCheck;
    
        /// <summary>
        /// An empty collection returns before currentList, hidden guids or buttons are set up, so
        /// the previous buttons stay.
        /// </summary>
        public virtual void Show(GameObject sender, ItemListCollection itemCollections,  List<string> types = null)
        {
            avatar = Avatar.player0; //assumes local primary player
            _eventSystem = FindObjectOfType<EventSystem>();
            selector = sender.GetComponent<ItemSelectorBase>();
            contentManager = FindObjectOfType<ContentManager>();
            
            thingsToShow = itemCollections;
            if (thingsToShow.itemLists.Count == 0) return;
            currentList = thingsToShow.itemLists[0];
            if (types != null)
            {
            	// Copied because SetupTypes removes entries, which would otherwise change the
            	// caller's list.
            	this.types = new List<string>(types);
            }
            else
            {
            	this.types = null;
            }
            SetupTypes();
            
            hiddenGuids = new List<string>();
            foreach(GameObject hidden in hiddenObjects)
            {
            	hiddenGuids.Add(hidden.GetComponent<Item>().guid);
            }
            
            RefreshList();
        }
        
        public virtual void Show(GameObject sender, ItemList list,  List<string> types = null)
        {
            // Wraps the single list in a new ItemListCollection so the main overload can be
            // reused.
            thingsToShow = ScriptableObject.CreateInstance<ItemListCollection>();
            thingsToShow.itemLists = new List<ItemList>();
            thingsToShow.itemLists.Add(list);
            Show(sender, thingsToShow, types);
        }
        
        public void Show(GameObject sender, ItemList list,  List<Item.Type> types)
        {
            thingsToShow = ScriptableObject.CreateInstance<ItemListCollection>();
            thingsToShow.itemLists = new List<ItemList>();
            thingsToShow.itemLists.Add(list);
            // The main Show does not reset itemTypes, so this value stays in effect for later Show
            // calls that pass no string types.
            itemTypes = types;
            Show(sender, thingsToShow, null);
        }
        
        public void Show(GameObject sender, ItemList list,  Item.Type type)
        {
            thingsToShow = ScriptableObject.CreateInstance<ItemListCollection>();
            thingsToShow.itemLists = new List<ItemList>();
            thingsToShow.itemLists.Add(list);
            itemTypes = new List<Item.Type>();
            itemTypes.Add(type);
            Show(sender, thingsToShow, null);
        }
        
        /// <summary>
        /// Destroys all current buttons, then adds a button for each item that has an ItemBase and
        /// passes the store, blueprint, type, hidden, unlock, shop, setting and villager filters; a
        /// null items list leaves the selector empty.
        /// </summary>
        public virtual void RefreshList(bool enforceType = true) {
        	if (!contentManager) contentManager = FindObjectOfType<ContentManager>();
			if (allButtons != null)
			{
				foreach(UI_Item b in allButtons)
				{
					Destroy(b.gameObject);
				}
			}
            
            allButtons = new List<UI_Item>();
            _buttonLookup = new Dictionary<GameObject, UI_Item>();
            
            if (currentList.items == null) return;
            
            foreach (GameObject item in currentList.items) {
                ItemBase info = item.GetComponent<ItemBase>();
                MakerBlueprint bp = item.GetComponent<MakerBlueprint>();
                    
                if (!info)
                {
                    Debug.LogWarning("Gameobject has no ItemBase component " + item.name, item);
                    continue;
                }

                //ignore objects that have no info or are hidden in builder store for any reasons
                if (info.hideInStore )
                    continue;
                
                //skip blueprints in buildable store
                if (bp && !showBlueprints)
                	continue;

                //ignore if item was assigned a type to display in this panel and this one is not supported
                if (enforceType && !FitsType(info)) continue;
                
                if (hiddenGuids.Contains(info.guid)) continue;
                
                //ignore if item is unlockable and avatar doesn't have it yet (only on unlockable panels)
                if ((currentList.checkUnlocked && !avatar.HasUnlocked(item) && info.requiresUnlock) && !useCraftInfoForUnlockCheck) continue;
                
                CraftableInfo craftInfo = info.GetComponent<CraftableInfo>();
                // With useCraftInfoForUnlockCheck, CraftableInfo.AvailableForUnlock takes the
                // place of the avatar unlock check above; items without CraftableInfo are not
                // filtered here.
                if (useCraftInfoForUnlockCheck && craftInfo && !craftInfo.AvailableForUnlock() && currentList.checkUnlocked && info.requiresUnlock)
                	continue;
                
                // An item tied to a shop id shows only in a list with that listID, unless
                // ignoreListCheck is set.
                if (craftInfo && !string.IsNullOrEmpty(craftInfo.limitToShopID) && craftInfo.limitToShopID != listID && !ignoreListCheck)
                	continue;

                //do not show items the player doesnt have access to
                if ((currentList.checkUnlocked) && !string.IsNullOrEmpty(info.settingRequired.setting) && !(avatar.unlocks.Check(info.settingRequired) || Globals.instanceSettings.Check(info.settingRequired))) continue;

                //do not show items that are villager-restricted.
                if ((currentList.checkUnlocked) && info.madeAvailableByVillager && (Globals.progressTracker.Get(info.guid) != "true")) continue;

                // use AddItemUI to set up the UI
                UI_Item ui = AddItemUI(item, info);
                // Tick for items the avatar has already unlocked.
                if (showUnlockedTick && avatar.HasUnlocked(item)) ui.unlockTick.SetActive(true);
                // Badge for items the selector reports as not yet seen.
                if (highlightNewItems) ui.newItemIcon.SetActive(!selector.HasSeenItem(ui));
            }

            // The first button gets the EventSystem selection so gamepad navigation starts at the
            // top.
            if (allButtons.Any())
			    FindObjectOfType<EventSystem>().SetSelectedGameObject(allButtons[0].gameObject);
            
            // A vertical normalized position of 1 is the top of the scroll view.
            if (scrollRect)
            	scrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Instantiates the prefab under itemPanel and registers it in allButtons and _buttonLookup
        /// before Init; a content-manager thumbnail then replaces the one set by Init, and a null
        /// thumbnail leaves it unchanged.
        /// </summary>
        private UI_Item AddItemUI(GameObject item, ItemBase itemInfo)
        {
            // instantiate and save to lists
            GameObject ob = Instantiate(itemUIPrefab, itemPanel.transform);
            UI_Item itemUI = ob.GetComponent<UI_Item>();
            allButtons.Add(itemUI);
            _buttonLookup.Add(ob , itemUI);
            
            // pass data into it
            itemUI.Init(item, itemInfo.guid, selector, this);

            // Get thumbnail and pass that in as well
            Texture2D tex = contentManager.GetThumbnail(item);
            if (tex)
                itemUI.SetTexture(tex);

            return itemUI;
        }

        /// <summary>
        /// With no string or Item.Type filters everything fits. Otherwise, with types ["chair",
        /// "not table"], SetupTypes leaves types ["chair"] and notTypes ["table"], so variant
        /// "table" fails, "chair" fits and "lamp" fails.
        /// </summary>
        protected bool FitsType(ItemBase item)
        {
        	if (types == null || types.Count == 0)
            	if (itemTypes == null || itemTypes.Count == 0)
            		return true;
            
            if (notTypes != null && notTypes.Contains(item.variant))
            	return false;
            	
            if (types != null && types.Count > 0)
            	return types.Contains(item.variant);
            else if (itemTypes != null && itemTypes.Count > 0)
            	return itemTypes.Contains(item.type);
            
            return true;
        }
        
        /// <summary>
        /// Does nothing when a button with the same guid exists; it applies no filters and leaves
        /// currentList unchanged.
        /// </summary>
        public void AddItem(GameObject item)
        {
            if (GetButtonFor(item.GetComponent<ItemBase>().guid))
            {
                // item already exists.
                return;
            }
            AddItemUI(item, item.GetComponent<ItemBase>());
        }
        
        /// <summary>
        /// Entries are collected first and removed after the loop, because removing from a list
        /// while enumerating it throws. Replace strips "not ", so "not table" becomes "table".
        /// </summary>
        protected void SetupTypes()
        {
        	if (types == null) return;
        	notTypes = new List<string>();
        	List<string> nots = new List<string>();
        	foreach (string typ in types)
        		if (typ.StartsWith("not "))
        		{
        			notTypes.Add(typ.Replace("not ", ""));
        			nots.Add(typ);
        		}
        	foreach (string typ in nots)
        		types.Remove(typ);
        }
    
        /// <summary>
        /// Drops the old item's guid and records the new one.
        /// </summary>
        private void UpdateSelected(GameObject newObject, GameObject oldObject)
        {
        	if (oldObject)
        	{
        		ItemBase itemInfo = oldObject.GetComponent<ItemBase>();
        		if (selectionGUIDs.Contains(itemInfo.guid))
        			selectionGUIDs.Remove(itemInfo.guid);
        	}
            selectionGUIDs.Add(newObject.GetComponent<ItemBase>().guid);
        }
    
        public GameObject GetSelectedButton()
        {
        	return _eventSystem.currentSelectedGameObject;
        }
        
        /// <summary>
        /// Does nothing when no item is selected, so the info panel keeps what it last showed.
        /// </summary>
        public virtual void UpdateSelectionUI()
        {
        	GameObject sel = GetSelectedItem();
        	if (!sel) return;
        	if (_infoPanelHolder)
        		_infoPanelHolder.Show(sel, avatar);
        }
    
        /// <summary>
        /// Scans every button and returns the first whose item guid matches, or null when none
        /// matches or no list has been built.
        /// </summary>
        public GameObject GetButtonFor(string id) {
            if (_buttonLookup == null)
                return null;
        
            //look up the gameobject itself
            IEnumerable<KeyValuePair<GameObject, UI_Item>> entry = _buttonLookup.Where(b => b.Value.GetObject().GetComponent<Item>().guid == id);
            if (!entry.Any()) return null;
            return entry.ToList()[0].Key;
        }
        
        /// <summary>
        /// Flattens buttonColumns into one list of UI_Item components.
        /// </summary>
        public List<UI_Item> GetUIItems()
        {
        	List<UI_Item> items = new List<UI_Item>();
        	foreach (List<GameObject> list in buttonColumns)
        		foreach (GameObject o in list)
        			items.Add(o.GetComponent<UI_Item>());
        	return items;
        }
        
        /// <summary>
        /// Moves the selection to the first other active button before hiding this one; the hidden
        /// button stays in allButtons and _buttonLookup.
        /// </summary>
        public void RemoveButtonFor(GameObject item)
        {
            GameObject ob = GetButtonFor(item.GetComponent<ItemBase>().guid);
			UI_Item firstShown = allButtons.FirstOrDefault(b => b.gameObject != ob && b.gameObject.activeSelf);
			if (firstShown)
				_eventSystem.SetSelectedGameObject(firstShown.gameObject); // Select first item
            ob.SetActive(false);
        }
    
        /// <summary>
        /// The current EventSystem selection must be one of this selector's buttons: the dictionary
        /// indexer throws for an unknown key and for a null one.
        /// </summary>
        public GameObject GetSelectedItem() {
            GameObject button = _eventSystem.currentSelectedGameObject;
            return _buttonLookup[button].GetObject();
        }

        /// <summary>
        /// Matches the button by item reference and changes the selection only when it differs,
        /// which avoids repeated selection events.
        /// </summary>
        public void SelectButtonFor(Object item) {
            IEnumerable<KeyValuePair<GameObject, UI_Item>> entry = _buttonLookup.Where(b => b.Value.GetObject() == item);
            if (!entry.Any()) return;
            GameObject button = entry.ToList()[0].Key;
            
            // dont do unnecessary updates
            if (_eventSystem.currentSelectedGameObject != button)
                _eventSystem.SetSelectedGameObject(button);
        }
        
        public void SelectFirstItem()
        {
        	if (allButtons.Count > 0)
        		_eventSystem.SetSelectedGameObject(allButtons[0].gameObject);
        }
        
        /// <summary>
        /// Also inserts into currentList.items. The new button is first appended, then moved to
        /// index among the siblings and in allButtons; with five buttons and index 2 it moves from
        /// position 5 to 2.
        /// </summary>
        public UI_Item InsertItem(int index, GameObject item)
        {
        	currentList.items.Insert(index, item);
        	UI_Item ui = AddItemUI(item, item.GetComponent<ItemBase>());
        	ui.transform.SetSiblingIndex(index);
        	allButtons.Remove(ui);
        	allButtons.Insert(index, ui);
        	return ui;
        }
    }
}
