/*
 * Persistent object that opens the online session. Awake destroys any extra instance and keeps the
 * survivor across scene loads as activeController. Start instantiates its own LootLocker
 * controller prefab and runs Init. Init waits up to 20 seconds for that controller and starts a
 * session. It then fetches key-value pairs from the configured asset, and each failure logs an
 * error and stops.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Online {
    public class OnlineController : MonoBehaviour {
        [SerializeField] private GameObject lootLockerControllerPrefab;
        [HideInInspector] public LootLockerController lootLocker;
        /// <summary>
        /// Asset whose key-value pairs Init requests after connecting.
        /// </summary>
        string versionInfoAssetID = "7442";

        /// <summary>
        /// Assigned in Awake only by the instance that survives the duplicate check.
        /// </summary>
        public static OnlineController activeController;

        void Awake() {
            // FindObjectsOfType counts this object too, so more than one means another instance
            // exists. In that case this one is destroyed before DontDestroyOnLoad and the
            // assignment.
            if (FindObjectsOfType<OnlineController>().Length > 1) {
                Destroy(gameObject);
                return;
            }
            DontDestroyOnLoad(gameObject);

            activeController = this; 
        }

        void Start() {
            // Since LootLocker initializes itself when creating the main camera, we initialized our own version.
            Instantiate(lootLockerControllerPrefab);
            StartCoroutine(Init());
        }
        
        IEnumerator Init() {
            // Wait for LootLocker asset
            float timer = 0;
            var wait = new WaitForEndOfFrame();
            lootLocker = FindObjectOfType<LootLockerController>();
            // Polls once per end of frame, adding Time.deltaTime, until the controller is found or
            // 20 seconds have passed.
            while (timer < 20 && lootLocker == null) {
                lootLocker = FindObjectOfType<LootLockerController>();
                timer += Time.deltaTime;
                yield return wait;
            }

            if (timer >= 20) {
                Debug.LogError("Failed finding LootLocker asset");
                yield break;
            }

            OnlineActionStatus connectStatus = new OnlineActionStatus();
            // Yielding the session coroutine's return value makes Init wait for it before checking
            // success.
            yield return lootLocker.StartOnlineSession(connectStatus);
            if (!connectStatus.success) {
                Debug.LogError("Failed to connect to LootLocker: " + connectStatus.message);
                yield break;
            }

            OnlineActionStatus versionInfoFetch = new OnlineActionStatus();
            Dictionary<string, string> data = new Dictionary<string, string>();
            // Fills data with the asset's pairs; a failed fetch ends Init with an error log.
            yield return StartCoroutine(lootLocker.GetAssetKeyValuePairs(versionInfoAssetID, data, versionInfoFetch));
            if (!versionInfoFetch.success) {
                Debug.LogError("Failed to get version info asset: " + versionInfoFetch.message);
                yield break;
            }
        }
    }
}
