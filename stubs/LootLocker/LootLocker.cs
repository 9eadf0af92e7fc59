// Stand-in for the LootLocker SDK (not LootLocker): the types and calls the game makes, answered on a later frame by the local store in LootLockerServer.
using System;
using System.Collections.Generic;

namespace LootLocker
{
    public class LootLockerConfig
    {
        /// <summary>
        /// Only Steam is listed here; the SDK has more platform types.
        /// </summary>
        public enum platformType { Steam }
    }

    public static class LootLockerEnums
    {
        public enum FilePurpose { PRIMARY_THUMBNAIL, FILE }
    }
}

namespace LootLocker.Requests
{
    public class LootLockerResponse
    {
        public bool success;
        public string text;
    }

    public class LootLockerVerifyResponse : LootLockerResponse { }

    public class LootLockerSessionResponse : LootLockerResponse
    {
        public string public_uid;
        public int player_id;
    }

    public class LootLockerAssetCandidate
    {
        public int? asset_id;
        public string created_by_player_uid;
    }

    public class LootLockerUserGenerateContentResponse : LootLockerResponse
    {
        public int asset_candidate_id;
        public LootLockerAssetCandidate asset_candidate;
    }

    public class LootLockerPayload
    {
        public string key;
        public string value;
        public bool is_public;
    }

    public class LootLockerGetPersistentStorageRequest
    {
        public List<LootLockerPayload> payload = new List<LootLockerPayload>();

        public void AddToPayload(LootLockerPayload newPayload) => payload.Add(newPayload);
    }

    public class LootLockerGetPersistentStorageResponse : LootLockerResponse
    {
        public LootLockerPayload[] payload;
    }

    public class LootLockerFile
    {
        public string url;
        public string[] tags;
    }

    public class LootLockerFilter
    {
        public string name;
        public string value;
    }

    public class LootLockerStorage
    {
        public string key;
        public string value;
    }

    public class LootLockerCommonAsset
    {
        public int id;
        public string name;
        public LootLockerFile[] files;
        public LootLockerFilter[] filters;
        public LootLockerStorage[] storage;
        public LootLockerAssetCandidate asset_candidate;
    }

    public class LootLockerAssetResponse : LootLockerResponse
    {
        public LootLockerCommonAsset[] assets;
    }

    public class LootLockerGMMessage
    {
        public string body;
    }

    public class LootLockerGetMessagesResponse : LootLockerResponse
    {
        public LootLockerGMMessage[] messages;
    }

    public static class LootLockerSDKManager
    {
        /// <summary>
        /// Succeeds for any non-empty key, and the version, platform and development flag are
        /// ignored, unlike the SDK.
        /// </summary>
        public static bool Init(string apiKey, string gameVersion, LootLockerConfig.platformType platform, bool onDevelopmentMode)
        {
            return !string.IsNullOrEmpty(apiKey);
        }

        public static void VerifyID(string deviceId, Action<LootLockerVerifyResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.Verify(deviceId), false);

        public static void StartSession(string deviceId, Action<LootLockerSessionResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.StartSession(store, deviceId), false);

        public static void CreatingAnAssetCandidate(string name, Action<LootLockerUserGenerateContentResponse> onComplete,
            Dictionary<string, string> kv_storage = null, Dictionary<string, string> filters = null) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.CreateCandidate(store, player, name, kv_storage, filters));

        public static void AddingFilesToAssetCandidates(int assetCandidateID, string filePath, string fileName,
            LootLockerEnums.FilePurpose filePurpose, Action<LootLockerUserGenerateContentResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.AddCandidateFile(store, player, assetCandidateID, filePath, fileName, filePurpose));

        public static void UpdatingAnAssetCandidate(int assetCandidateID, bool isCompleted, Action<LootLockerUserGenerateContentResponse> onComplete,
            string name = null, Dictionary<string, string> kv_storage = null, Dictionary<string, string> filters = null) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.UpdateCandidate(store, player, assetCandidateID, isCompleted, name, kv_storage, filters));

        public static void UpdateOrCreateKeyValue(LootLockerGetPersistentStorageRequest data, Action<LootLockerGetPersistentStorageResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.SetKeyValues(player, data));

        public static void GetOtherPlayersPublicKeyValuePairs(string otherPlayerId, Action<LootLockerGetPersistentStorageResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.PublicKeyValues(store, otherPlayerId));

        public static void GetAssetsById(string[] assetIdsToRetrieve, Action<LootLockerAssetResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.AssetsById(store, assetIdsToRetrieve));

        /// <summary>
        /// The filter list argument is ignored here, unlike the SDK, and only the asset filters,
        /// UGC flag and creator id reach the local store.
        /// </summary>
        public static void GetAssetListWithCount(int assetCount, Action<LootLockerAssetResponse> onComplete, List<string> filter = null,
            bool includeUGC = false, Dictionary<string, string> assetFilters = null, int UGCCreatorPlayerID = 0) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.ListAssets(store, true, assetCount, includeUGC, assetFilters, UGCCreatorPlayerID));

        /// <summary>
        /// The filter list is ignored here as well.
        /// </summary>
        public static void GetAssetNextList(int assetCount, Action<LootLockerAssetResponse> onComplete, List<string> filter = null,
            bool includeUGC = false, Dictionary<string, string> assetFilters = null, int UGCCreatorPlayerID = 0) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.ListAssets(store, false, assetCount, includeUGC, assetFilters, UGCCreatorPlayerID));

        public static void GetMessages(Action<LootLockerGetMessagesResponse> onComplete) =>
            LootLockerServer.Answer(onComplete, (store, player) => LootLockerServer.Messages(store));
    }
}
