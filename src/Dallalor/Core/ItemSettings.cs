/*
 * Stores string key/value settings on a GameObject. Component-specific keys are written as
 * "TypeName:key". LoadFromStrings fills the store from saved pairs, then at the end of that frame
 * sets loaded and fires loadedEvent. LevelItemSettings adds a GUID identifier and save events, and
 * LevelItemSettingsSaveData copies such a component's identifier and settings into a StringString
 * array for saving.
 */
using Dallalor.Core.DataObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Dallalor.Core
{
	[Serializable]
	public class LevelItemSettingsSaveData
	{
		public StringString[] settings;
		public string identifier;
		
		public LevelItemSettingsSaveData(LevelItemSettings from)
		{
			identifier = from.uniqueIdentifier;
			
			var copyFrom = from.GetAll();
			// A component that has never had Set called has a null dictionary, so settings stays
			// null here.
			if(copyFrom == null)
				return;
			
			settings = new StringString[from.GetAll().Count];
			
			int i = 0;
			
			foreach(var entry in copyFrom)
			{
				settings[i] = new StringString(entry);
				i++;
			}
		}
		
		public LevelItemSettingsSaveData(){}
	}
	
	public class LevelItemSettings : ItemSettings
	{
		[HideInInspector]
		public string uniqueIdentifier;
		
		[SerializeField]
		private UnityEvent saveEvents;
		
		/// <summary>
		/// The identifier is a public field, so Unity serializes it; duplicating an object
		/// therefore copies the same identifier, and LevelManager warns when two objects share one.
		/// </summary>
		public LevelItemSettings()
		{
			uniqueIdentifier = System.Guid.NewGuid().ToString();
		}
		
		public void SaveEvent()
		{
			saveEvents.Invoke();
		}
	}
	
	public class ItemSettings : MonoBehaviour
	{
		private Dictionary<string, string> settings;

		public InventoryItemData inventoryData;
		
		public UnityEvent loadedEvent;
		
		[HideInInspector]
		public bool loaded = false;
		
		public Dictionary<string, string> GetAll()
		{
			return settings;
		}
		
		/// <summary>
		/// Creates the dictionary on first use, then inserts the key or overwrites it.
		/// </summary>
		public void Set(string key, string value)
		{
			if(settings == null)
			{
				settings = new Dictionary<string, string>();	
			}
			
			if(settings.ContainsKey(key))
			{
				settings[key] = value;	
			}
			else
			{
				settings.Add(key, value);	
			}
		}
		
		public void SetComponentSetting(string componentName, string key, string value)
		{
			Set(componentName + ":" + key, value);	
		}
		
		public void SetComponentSetting(Component component, string key, string value)
		{
			// GetType().ToString() gives the full type name including its namespace, which is why
			// GetComponentSettings matches with EndsWith.
			Set(component.GetType().ToString() + ":" + key, value);	
		}

		/// <summary>
		/// Returns null both when nothing has been set and when the key is absent.
		/// </summary>
		public string Get(string key)
		{
			if(settings == null)
			{
				return null;	
			}

			if(settings.ContainsKey(key))
			{
				return settings[key];
			}
			return null;
		}
		
		public void LoadFromStrings(StringString[] lines)
		{
			if (lines != null)
			{
				foreach (var setting in lines)
				{
					Set(setting.key, setting.value);
				}
			}
			// The coroutine is started by its name string, so renaming LoadEvents breaks this
			// call. It also runs when lines is null, so loadedEvent still fires.
			StartCoroutine("LoadEvents");
		}
		
		public IEnumerator LoadEvents()
		{
			// Deferring to the end of the frame lets other objects finish their work for this
			// frame before loaded turns true and listeners run.
			yield return new WaitForEndOfFrame();
			loaded = true;
			loadedEvent.Invoke();
		}
		
		public Dictionary<string, string> GetComponentSettings(string componentName)
		{
			Dictionary<string, string> newSettings = new Dictionary<string, string>();
			if(settings == null)
				return newSettings;
		
			foreach(var setting in settings)
			{
				// Example: "Dallalor.World.Door:open" splits into "Dallalor.World.Door" and
				// "open", and searching for "Door" matches by suffix, giving key "open". Any type
				// name ending in the same text also matches.
				string[] parts = setting.Key.Split(new char[]{':'}, System.StringSplitOptions.RemoveEmptyEntries);
				if(parts[0].EndsWith(componentName))
				{
					string newKey = parts[1];
					var newValue = setting.Value;
					newSettings.Add(newKey, newValue);
				}
			}
			return newSettings;
		}
		
		public string GetComponentSetting(string componentName, string setting)
		{
			var getSettings = GetComponentSettings(componentName);
			if(getSettings.ContainsKey(setting))
			{
				return getSettings[setting];
			}
			return null;
		}
		
		public string GetComponentSetting(Component component, string setting)
		{
			return GetComponentSetting(component.GetType().ToString(), setting);
		}
		
		public Dictionary<string, string> GetComponentSettings(Component component)
		{
			return GetComponentSettings(component.GetType().ToString());
		}
		
		public void Unset(string id)
		{
			if(settings != null && settings.ContainsKey(id))
			{
				settings.Remove(id);
			}
		}
	}
}
