// Stand-in for the LootLocker backend (not LootLocker): players, key/values, asset candidates, assets and files kept in a folder on this machine;
// each SDK call is answered as a web request is, on a later frame once a round trip of 0.2 s (unscaled time) has passed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LootLocker.Requests;
using Newtonsoft.Json;

namespace LootLocker
{
    public static class LootLockerServer
    {
        internal class Player
        {
            public string steam_id;
            public int player_id;
            public string public_uid;
            public List<LootLockerPayload> storage = new List<LootLockerPayload>();
        }

        internal class Asset
        {
            public int id;
            public string uuid;
            public string name;
            public int? asset_id;
            public int created_by;
            public string created_by_uid;
            public Dictionary<string, string> filters = new Dictionary<string, string>();
            public Dictionary<string, string> storage = new Dictionary<string, string>();
            public List<LootLockerFile> files = new List<LootLockerFile>();
        }

        internal class Store
        {
            public List<Player> players = new List<Player>();
            public List<Asset> candidates = new List<Asset>();
            public List<Asset> assets = new List<Asset>();
            public List<string> messages = new List<string>();
        }

        static readonly Random random = new Random();
        const float roundTrip = 0.2f;
        static readonly List<(int frame, float time, Action answer)> pending = new List<(int frame, float time, Action answer)>();
        static string verifiedIn, sessionIn, sessionSteamId;
        static int listCursor;

        public static string folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lootlocker-local");

        static string StorePath => Path.Combine(folder, "store.json");

        static LootLockerServer()
        {
            UnityEngine.Host.frameHooks.Add(() =>
            {
                foreach (var call in pending.ToArray())
                    if (call.frame < UnityEngine.Time.frameCount && UnityEngine.Time.unscaledTime >= call.time + roundTrip && pending.Remove(call)) call.answer();
            });
            UnityEngine.Host.resetHooks.Add(pending.Clear);
        }

        /// <summary>
        /// LootLocker's game API has no such call; there, assets are made in its web console. This
        /// call writes at once instead of on a later frame and needs no session. It replaces any
        /// asset with the same id or uuid and copies the listed files into the local folder.
        /// </summary>
        public static void AddAsset(string id, string name, Dictionary<string, string> storage, Dictionary<string, string> filters, params (string path, string tag)[] files)
        {
            Respond<LootLockerResponse>((store, player) =>
            {
                bool numeric = int.TryParse(id, out int number);
                Asset old = store.assets.Find(a => a.id.ToString() == id || a.uuid == id);
                var asset = new Asset { id = old?.id ?? (numeric ? number : NextId(store.assets)), uuid = numeric ? null : id, name = name };
                if (storage != null) asset.storage = storage;
                if (filters != null) asset.filters = filters;
                store.assets.Remove(old);
                store.assets.Add(asset);
                foreach (var file in files) AddFile(asset, "a" + asset.id, file.path, Path.GetFileNameWithoutExtension(file.path), file.tag);
                return Ok(new LootLockerResponse());
            }, false);
        }

        public static void SetAssetFilter(int assetId, string name, string value)
        {
            Respond<LootLockerResponse>((store, player) =>
            {
                store.assets.Single(a => a.id == assetId).filters[name] = value;
                return Ok(new LootLockerResponse());
            }, false);
        }

        internal static void Answer<T>(Action<T> onComplete, Func<Store, Player, T> work, bool needsSession = true) where T : LootLockerResponse, new() =>
            pending.Add((UnityEngine.Time.frameCount, UnityEngine.Time.unscaledTime, () => onComplete?.Invoke(Respond(work, needsSession))));

        static T Respond<T>(Func<Store, Player, T> work, bool needsSession) where T : LootLockerResponse, new()
        {
            T response;
            try
            {
                Directory.CreateDirectory(folder);
                Store store = File.Exists(StorePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(StorePath)) : new Store();
                // A session here is one pair of static fields for the whole process, valid only
                // while folder still names the same place. LootLocker instead issues a session
                // token and checks it on each request.
                Player player = sessionIn == folder ? store.players.Find(p => p.steam_id == sessionSteamId) : null;
                if (needsSession && player == null) response = Fail<T>("no session: start a session first");
                else
                {
                    response = work(store, player);
                    if (response.success) File.WriteAllText(StorePath, JsonConvert.SerializeObject(store, Formatting.Indented));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Disk errors on the local store come back as a failed response, in place of the
                // network errors the SDK reports when the service can't be reached.
                response = Fail<T>("LootLocker service not available: " + e.Message);
            }
            return response;
        }

        internal static T Ok<T>(T response) where T : LootLockerResponse
        {
            response.success = true;
            response.text = JsonConvert.SerializeObject(response);
            return response;
        }

        internal static T Fail<T>(string error) where T : LootLockerResponse, new() => new T { success = false, text = "{\"error\":\"" + error + "\"}" };

        internal static LootLockerVerifyResponse Verify(string ticketHex)
        {
            // Only the form of the ticket is checked here (a non-empty string of hex digits of
            // even length), not whether Steam issued it. LootLocker checks the ticket with Steam.
            bool valid = !string.IsNullOrEmpty(ticketHex) && ticketHex.Length % 2 == 0 && ticketHex.All(Uri.IsHexDigit) && ticketHex.Any(c => c != '0');
            if (!valid) return Fail<LootLockerVerifyResponse>("steam ticket not valid");
            verifiedIn = folder;
            return Ok(new LootLockerVerifyResponse());
        }

        internal static LootLockerSessionResponse StartSession(Store store, string steamId)
        {
            if (verifiedIn != folder) return Fail<LootLockerSessionResponse>("player not verified");
            if (string.IsNullOrEmpty(steamId)) return Fail<LootLockerSessionResponse>("player identifier missing");
            Player player = store.players.Find(p => p.steam_id == steamId);
            if (player == null)
            {
                string uid;
                do uid = new string(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray());
                while (store.players.Any(p => p.public_uid == uid));
                player = new Player { steam_id = steamId, player_id = store.players.Count + 1, public_uid = uid };
                store.players.Add(player);
            }
            sessionIn = folder;
            sessionSteamId = steamId;
            return Ok(new LootLockerSessionResponse { public_uid = player.public_uid, player_id = player.player_id });
        }

        internal static LootLockerUserGenerateContentResponse CreateCandidate(Store store, Player player, string name, Dictionary<string, string> storage, Dictionary<string, string> filters)
        {
            if (string.IsNullOrEmpty(name)) return Fail<LootLockerUserGenerateContentResponse>("name is required");
            var candidate = new Asset { id = NextId(store.candidates), name = name, created_by = player.player_id, created_by_uid = player.public_uid };
            if (storage != null) candidate.storage = new Dictionary<string, string>(storage);
            if (filters != null) candidate.filters = new Dictionary<string, string>(filters);
            store.candidates.Add(candidate);
            return Ok(new LootLockerUserGenerateContentResponse { asset_candidate_id = candidate.id, asset_candidate = Describe(candidate) });
        }

        internal static LootLockerUserGenerateContentResponse AddCandidateFile(Store store, Player player, int candidateId, string filePath, string fileName, LootLockerEnums.FilePurpose purpose)
        {
            Asset candidate = OwnCandidate(store, player, candidateId);
            if (candidate == null || candidate.asset_id != null) return Fail<LootLockerUserGenerateContentResponse>("asset candidate not found or already completed");
            if (!File.Exists(filePath)) return Fail<LootLockerUserGenerateContentResponse>("file not found: " + filePath);
            AddFile(candidate, "c" + candidate.id, filePath, fileName, "purpose:" + purpose);
            return Ok(new LootLockerUserGenerateContentResponse { asset_candidate_id = candidate.id, asset_candidate = Describe(candidate) });
        }

        internal static LootLockerUserGenerateContentResponse UpdateCandidate(Store store, Player player, int candidateId, bool completed, string name, Dictionary<string, string> storage, Dictionary<string, string> filters)
        {
            Asset candidate = OwnCandidate(store, player, candidateId);
            if (candidate == null) return Fail<LootLockerUserGenerateContentResponse>("asset candidate not found");
            if (name != null) candidate.name = name;
            if (storage != null) candidate.storage = new Dictionary<string, string>(storage);
            if (filters != null) candidate.filters = new Dictionary<string, string>(filters);
            Asset asset = store.assets.Find(a => a.id == candidate.asset_id);
            if (completed && asset == null)
            {
                asset = new Asset { id = NextId(store.assets), created_by = candidate.created_by, created_by_uid = candidate.created_by_uid, files = candidate.files };
                candidate.asset_id = asset.id;
                store.assets.Add(asset);
            }
            if (asset != null)
            {
                asset.name = candidate.name;
                asset.storage = candidate.storage;
                asset.filters = candidate.filters;
            }
            return Ok(new LootLockerUserGenerateContentResponse { asset_candidate_id = candidate.id, asset_candidate = Describe(candidate) });
        }

        internal static LootLockerGetPersistentStorageResponse SetKeyValues(Player player, LootLockerGetPersistentStorageRequest request)
        {
            List<LootLockerPayload> storage = player.storage;
            foreach (LootLockerPayload pair in request.payload)
            {
                storage.RemoveAll(p => p.key == pair.key);
                storage.Add(new LootLockerPayload { key = pair.key, value = pair.value, is_public = pair.is_public });
            }
            return Ok(new LootLockerGetPersistentStorageResponse { payload = storage.ToArray() });
        }

        internal static LootLockerGetPersistentStorageResponse PublicKeyValues(Store store, string publicUid)
        {
            Player other = store.players.Find(p => string.Equals(p.public_uid, publicUid, StringComparison.OrdinalIgnoreCase));
            if (other == null) return Fail<LootLockerGetPersistentStorageResponse>("player not found");
            return Ok(new LootLockerGetPersistentStorageResponse { payload = other.storage.Where(p => p.is_public).ToArray() });
        }

        internal static LootLockerAssetResponse AssetsById(Store store, string[] ids)
        {
            var found = store.assets.Where(a => ids.Contains(a.id.ToString()) || a.uuid != null && ids.Contains(a.uuid));
            return Ok(new LootLockerAssetResponse { assets = found.Select(ToCommon).ToArray() });
        }

        internal static LootLockerAssetResponse ListAssets(Store store, bool first, int count, bool includeUGC, Dictionary<string, string> filters, int creatorId)
        {
            if (first) listCursor = 0;
            Asset[] page = store.assets.Where(a => a.id > listCursor && (includeUGC || a.created_by == 0) && (creatorId == 0 || a.created_by == creatorId)
                && (filters == null || filters.All(f => a.filters.TryGetValue(f.Key, out string v) && v == f.Value)))
                .OrderBy(a => a.id).Take(count).ToArray();
            if (page.Length > 0) listCursor = page[page.Length - 1].id;
            return Ok(new LootLockerAssetResponse { assets = page.Select(ToCommon).ToArray() });
        }

        internal static LootLockerGetMessagesResponse Messages(Store store) =>
            Ok(new LootLockerGetMessagesResponse { messages = store.messages.Select(m => new LootLockerGMMessage { body = m }).ToArray() });

        static Asset OwnCandidate(Store store, Player player, int candidateId) => store.candidates.Find(c => c.id == candidateId && c.created_by == player.player_id);

        static int NextId(List<Asset> list) => list.Count == 0 ? 1 : list.Max(a => a.id) + 1;

        static void AddFile(Asset asset, string subFolder, string path, string fileName, string tag)
        {
            string target = Path.Combine(folder, "files", subFolder, fileName + Path.GetExtension(path));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(path, target, true);
            string url = new Uri(target).AbsoluteUri;
            asset.files.RemoveAll(f => f.url == url);
            asset.files.Add(new LootLockerFile { url = url, tags = tag == null ? null : new[] { tag } });
        }

        static LootLockerAssetCandidate Describe(Asset candidate) =>
            new LootLockerAssetCandidate { asset_id = candidate.asset_id, created_by_player_uid = candidate.created_by_uid };

        static LootLockerCommonAsset ToCommon(Asset a) => new LootLockerCommonAsset
        {
            id = a.id,
            name = a.name,
            files = a.files.ToArray(),
            filters = a.filters.Select(f => new LootLockerFilter { name = f.Key, value = f.Value }).ToArray(),
            storage = a.storage.Select(s => new LootLockerStorage { key = s.Key, value = s.Value }).ToArray(),
            asset_candidate = a.created_by_uid == null ? null : new LootLockerAssetCandidate { asset_id = a.id, created_by_player_uid = a.created_by_uid }
        };
    }
}
