/*
 * Sits on a camera. After that camera renders, it redraws the maker pieces into an off-screen
 * texture with their picker materials and the maker lights switched off, then copies the result
 * into a readable Texture2D. MakerPicker samples that texture through GetTexture. Materials and
 * lights are restored before the unchanged frame is passed through.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Maker
{
	public class MakerPickerScreenEffect : MonoBehaviour
	{
		[SerializeField] private Maker maker;

        private Camera AttachedCamera;

		[HideInInspector] public Camera pickerTempCam;

		private RenderTexture renderTexture;
        private Texture2D readTexture;

        private Light[] lights;
		[SerializeField] public GameObject makerLight;

        [SerializeField] private RawImage overImage;

		int startScreenWidth;
		int startScreenHeight;
		[SerializeField] private MakerPicker picker;

        void Start()
        {
            AttachedCamera = GetComponent<Camera>();
            // Kept disabled so it renders only through the explicit Render call below.
            pickerTempCam = new GameObject().AddComponent<Camera>();
            pickerTempCam.gameObject.name = "Maker Picker Camera";
            pickerTempCam.enabled = false;

            overImage.texture = renderTexture;

            startScreenHeight = Screen.height;
            startScreenWidth = Screen.width;
        }

		/// <summary>
		/// Unity calls this after the attached camera renders. It needs a Camera on the same
		/// object.
		/// </summary>
		void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			// Both textures are created on the first frame and recreated whenever the screen size
			// changes, so pixel coordinates match the cursor.
			if (readTexture == null || Screen.width != startScreenWidth || Screen.height != startScreenHeight)
			{
				readTexture = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
				renderTexture = new RenderTexture(Screen.width, Screen.height, 16, RenderTextureFormat.ARGB32);
				startScreenHeight = Screen.height;
				startScreenWidth = Screen.width;
				overImage.texture = renderTexture;
			}

			// Without a lookup the picker pass is skipped, and readTexture keeps whatever it last
			// held.
			if (picker.materialLookup != null)
			{
				if (makerLight)
				{
					makerLight.SetActive(false);
				}

				foreach (var sublight in maker.creation.subLights)
				{
					if (sublight)
					{
						sublight.enabled = false;
					}
				}

				// Copying the main camera keeps the same view, so a screen pixel maps to the same
				// piece. Pixels with no piece are cleared to black.
				pickerTempCam.CopyFrom(AttachedCamera);
				pickerTempCam.targetTexture = renderTexture;
				pickerTempCam.clearFlags = CameraClearFlags.SolidColor;
				pickerTempCam.backgroundColor = Color.black;

				foreach (var set in picker.materialLookup)
				{
					if (set.Key)
					{
						set.Key.sharedMaterial = set.Value[1];
					}
				}

				// Both layers are drawn so that highlighted pieces can still be picked.
				pickerTempCam.cullingMask = LayerMask.GetMask("MakerPiece", "Highlighted");
				pickerTempCam.Render();
				RenderTexture.active = renderTexture;
				// ReadPixels copies from RenderTexture.active into readTexture's CPU-side pixels,
				// which GetPixel reads.
				readTexture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);

				pickerTempCam.enabled = false;

				// Normal materials are put back before the frame is shown.
				foreach (var set in picker.materialLookup)
				{
					if (set.Key)
					{
						set.Key.sharedMaterial = set.Value[0];
					}
				}

				if (makerLight)
				{
					makerLight.SetActive(true);
				}

				foreach (var sublight in maker.creation.subLights)
				{
					if (sublight)
					{
						sublight.enabled = true;
					}
				}
			}

			Graphics.Blit(source, destination);
			renderTexture.Release();
		}

		public Texture2D GetTexture()
		{
			return readTexture;
		}
	}
}
