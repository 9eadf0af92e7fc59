/*
 * Keeps inventories in a dictionary keyed by ID and stores them as an XML file that maps each ID
 * to its item array. Save writes every entry, then hands the file to the save manager for
 * compression. Load first asks the save manager to decompress, reads once (guarded by loaded), and
 * builds new Inventory instances from the data. It then starts each inventory's cleanup coroutine.
 * The inventories property returns a fresh list copy each call.
 */
using Dallalor.Core.DataObjects;
using Dallalor.World;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.Core
{
	[CreateAssetMenu(fileName = "InventoriesList", menuName = "Wonderville/One-Time/InventoriesList", order = 0)]
	public class InventoriesList : SaveObject
	{
		/// <summary>
		/// Null until AddInventory or a Load that reaches file reading creates it.
		/// </summary>
		Dictionary<string, Inventory> inventoryLookup;
		public List<Inventory> inventories
		{
			get { return new List<Inventory>(inventoryLookup.Values); }
		}

		public void AddInventory(Inventory inventory)
		{
			if(inventoryLookup == null)
				inventoryLookup = new Dictionary<string, Inventory>();
			// Dictionary.Add throws on a duplicate inventory ID.
			inventoryLookup.Add(inventory.inventoryID, inventory);
		}

		/// <summary>
		/// Returns null both when nothing has been added or loaded and when the ID is unknown.
		/// </summary>
		public Inventory GetInventory(string id)
		{
			if (inventoryLookup == null)
				return null;
			if(inventoryLookup.ContainsKey(id))
			{
				return inventoryLookup[id];
			}
			return null;
		}

		public override void Save(){
			SerializableDictionary<string, InventoryItem[]> saveData = new SerializableDictionary<string, InventoryItem[]>();
			if(inventoryLookup != null)
			{
				foreach (var inventoryData in inventoryLookup)
				{
					saveData.Add(inventoryData.Key, inventoryData.Value.inventoryItems);
				}
			}
			if (serializer == null)
			{
				serializer = new XmlSerializer(typeof(SerializableDictionary<string, InventoryItem[]>));
			}
			try
			{
				// FileMode.Create overwrites the previous file. Exceptions are logged and
				// rethrown, so a failed write never registers for compression.
				FileStream writer = new FileStream(filePath, FileMode.Create);
				serializer.Serialize(writer, saveData);
				writer.Close();
				writer.Dispose();
			}
			catch (System.Exception e)
			{
				System.Console.WriteLine(e);
				throw;
			}
			Globals.saveManager.RegisterFileForCompression(filePath);
		}
		public override void Load()
		{
			if (loaded)
				return;
			inventoryLookup = new Dictionary<string, Inventory>();
			SaveManager.CompressionActionStatus decompressionAttempt = Globals.saveManager.DecompressFile(filePath);
			// With no file and nothing to decompress, the lookup stays empty and loaded stays
			// false, so a later Load tries again.
			if (!File.Exists(filePath) && decompressionAttempt == SaveManager.CompressionActionStatus.NoFile)
				return;
			serializer = new XmlSerializer(typeof(SerializableDictionary<string, InventoryItem[]>));
			FileStream reader = null;
			try
			{
				reader = File.Open(filePath, FileMode.Open);
				// DTD processing is prohibited and no resolver is used, so the XML cannot pull in
				// external entities.
				SerializableDictionary<string, InventoryItem[]> data = serializer.Deserialize(XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) as SerializableDictionary<string, InventoryItem[]>;
				foreach (var pair in data)
				{
					Inventory inventory = ScriptableObject.CreateInstance<Inventory>();
					inventory.inventoryID = pair.Key;
					inventory.inventoryItems = pair.Value;
					inventoryLookup.Add(pair.Key, inventory);
				}
			}
			catch (System.Exception e)
			{
				System.Console.WriteLine(e);
				throw;
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
					reader.Dispose();
				}
			}
			foreach (var keyValuePair in inventoryLookup)
			{
				// The coroutines run on the save manager, because this asset is not a
				// MonoBehaviour and cannot start coroutines itself.
				Globals.saveManager.StartCoroutine(keyValuePair.Value.CleanUpAndGenerateContentLookup());
			}
			loaded = true;
		}
	}
}
