using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Online;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UICore
{
	// Ask the player whether they want to overwrite a custom
	// item they already placed in the world with the new version
	// that was just downloaded from a friend
	public class UI_OnlineOverwritePrompt : MonoBehaviour
	{
		private CatalogActions catalog;
		private string tempFileName;
		private WUserCreationBase data;

		[SerializeField] private RawImage oldItemImage;
		[SerializeField] private RawImage newItemImage;

		/// <summary>
		/// Must be called before either button is pressed, since both buttons use the stored
		/// catalog and data.
		/// </summary>
		public void Show(CatalogActions catalog, string tempFileName, WUserCreationBase data, Texture2D newItemThumb,
			Texture2D oldItemThumb)
		{
			this.catalog = catalog;
			this.tempFileName = tempFileName;
			this.data = data;

			// set items
			newItemImage.texture = newItemThumb;
			oldItemImage.texture = oldItemThumb;
		}

		public void OverwritePressed()
		{
			catalog.Keep(tempFileName, data, null, true);

			// Both buttons release the player's interaction before the prompt destroys itself.
			Avatar.player0.StopInteraction(gameObject, true);
			Destroy(gameObject);
		}

		public void CancelPressed()
		{
			catalog.CancelOverWrite();

			Avatar.player0.StopInteraction(gameObject, true);
			Destroy(gameObject);
		}
	}
}
