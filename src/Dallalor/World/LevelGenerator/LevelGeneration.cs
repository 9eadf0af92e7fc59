/*
 * Builds a random layout of prefabs around an anchor for one area and paints a ground mask texture
 * marking where they stand. It saves the generation day in instanceSettings and the mask as a PNG.
 * Generate reloads the saved mask when the level was already generated on the current playtime
 * day. Otherwise it clears the mask, fills it through StampList for the large, smaller and scatter
 * lists, and writes the result. StampList places each object and passes its WPrefab stamp colour
 * and radius to StampColor, which adds a radial falloff into maskTexture. The texture is applied
 * to groundMaterial only after all stamping.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.World.LevelGeneration
{
    public class LevelGeneration : MonoBehaviour
    {
        //variables
        public enum AreaName { Forest, Mine }
        [SerializeField]
        AreaName area;

        [SerializeField]
        LevelGeneratorContents levelContents;
        [SerializeField]
        Transform generationAnchor;
        [SerializeField]
        int largeStampCount = 10, smallStampCount = 10, scatterCount = 10;

        [Tooltip("Lower since we want this to be zoomed out so it doesn't look choppy; Scales with the ground texture size.")]
        float resolutionDivision = 1;

        [SerializeField]
        List<GameObject> generationTimeBlockers;

        [SerializeField]
        Vector2 levelBounds;
        [SerializeField]
        Vector2 generationArea;

        Transform contentsTransform;

        [SerializeField]
        Material groundMaterial;
        [SerializeField]
        Vector4 maskUVTweaks;

        Texture2D maskTexture;

        [SerializeField]
        SettingsList instanceSettings;
        [SerializeField]
        WorldTime worldTime;

        Door[] doors;




        /// <summary>
        /// Returns true only when a fresh layout was generated; it returns false when the day's
        /// saved mask was loaded or when that mask file is missing.
        /// </summary>
        public bool Generate()
        {
            string mapName = FindObjectOfType<GameLocation>().locationData.name;
            // One key per area, e.g. Forest gives "forest_generation_date".
            string generationTime = area.ToString().ToLowerInvariant() + "_generation_date";
            string maskAppend = Globals.savePath + mapName + SaveManager.SaveExtension.hklm;
            string maskLocation = Globals.savePath + mapName + SaveManager.SaveExtension.hkl;


            // Mask size in pixels is levelBounds divided by resolutionDivision, e.g. bounds 200 by
            // 150 with 1 gives a 200 by 150 texture.
            maskTexture = new Texture2D(Mathf.RoundToInt(levelBounds.x / resolutionDivision), Mathf.RoundToInt(levelBounds.y / resolutionDivision));

            // The saved mask is reused only if a day is stored, the file at maskLocation exists
            // and the stored day equals the current day. Any other stored day falls through to
            // regeneration, and a missing file logs an error and regenerates.
            if (instanceSettings.Get(generationTime) != "null")
            {
                if (File.Exists(maskLocation))
                {
                    if (int.Parse(instanceSettings.Get(generationTime)) == worldTime.GetPlaytimeGameDays())
                    {
                        if (!File.Exists(maskAppend))
                        {
                            Debug.LogError("Error Generating Level: " + mapName + ", generator cannot find saved mask texture");
                            return false;
                        }

                        byte[] saveFile = File.ReadAllBytes(maskAppend);
                        // Reads from maskAppend, the same path the PNG is written to below.
                        maskTexture.LoadImage(saveFile);
                        maskTexture.Apply();
                        groundMaterial.SetTexture("_MaskTex", maskTexture);

                        if (generationTimeBlockers != null)
                        {
                            foreach (GameObject g in generationTimeBlockers)
                            {
                                g.SetActive(false);
                            }
                        }
                        return false; // already genned
                    }
                }
                else
                {
                    Debug.LogError("Error Generating Level: " + mapName + ", level was generated, but level save data missing. Regenerating.");
                }
            }

            contentsTransform = transform.Find("Contents");

            if (generationTimeBlockers != null)
            {
                foreach (GameObject g in generationTimeBlockers)
                {
                    g.SetActive(true);
                }
            }
            // A new Color array holds all-zero colours, so this clears the whole mask; stamps then
            // add onto it.
            Color[] allPixels = new Color[maskTexture.GetPixels().Length];
            maskTexture.SetPixels(0, 0, maskTexture.width, maskTexture.height, allPixels);

            // Doors must be gathered before the first call, which uses them to keep large objects
            // at least 10 units away. Each StampList call keeps its own record of placed items, so
            // spacing is checked only within one list.
            doors = FindObjectsOfType<Door>();
            StampList(levelContents.objects, largeStampCount, avoidDoors: true);
            StampList(levelContents.smallerObjects, smallStampCount);

            StampList(levelContents.scatter, scatterCount);

            maskTexture.Apply();
            groundMaterial.SetTexture("_MaskTex", maskTexture);

            groundMaterial.SetVector("_MaskUVInfo", maskUVTweaks);

            // Both the day and the PNG are written only on this path, so a later call on the same
            // day takes the reload branch.
            instanceSettings.Set(generationTime, worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));

            byte[] bytes = maskTexture.EncodeToPNG();
            if (!Directory.Exists(Path.GetDirectoryName(maskAppend)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(maskAppend));
            }
            File.WriteAllBytes(maskAppend, bytes);

            // Blockers are active only during stamping, and the reload branch leaves them inactive
            // as well.
            if (generationTimeBlockers != null)
            {
                foreach (GameObject g in generationTimeBlockers)
                {
                    g.SetActive(false);
                }
            }

            return true;
        }

        /// <summary>
        /// For each of count items, up to 20 attempts are made. An attempt fails when 20 random
        /// draws find no non-null item or when 20 position tries find no valid spot. After 20
        /// failed attempts the item is skipped, so fewer than count objects may be placed.
        /// </summary>
        void StampList(List<LevelGeneratorPiece> prefabs, int count, bool avoidDoors = false)
        {
            Dictionary<GameObject, WPrefab> placedGenStuff = new Dictionary<GameObject, WPrefab>();
            for (int i = 0; i < count; i++)
            {
                int tryCounter = 0;

                bool suceeded = false;
                while (!suceeded && tryCounter < 20)
                {
                    //pick item
                    int ig = 0;
                    GameObject sp = null;
                    while (ig < 20 && sp == null)
                    {
                        ig++;
                        sp = prefabs[Random.Range(0, prefabs.Count)].item;
                    }
                    if (sp == null)
                    {
                        tryCounter++;
                        continue;
                    }

                    //Position
                    Vector2 randCircle = Random.insideUnitCircle;
                    // A random point in an ellipse with half-extents generationArea / 2, centred
                    // on generationAnchor when it is set and on the world origin otherwise.
                    Vector3 pos = new Vector3(randCircle.x * (generationArea.x / 2f), 0f, randCircle.y * (generationArea.y / 2f));
                    if (generationAnchor)
                    {
                        pos += generationAnchor.position;
                    }

                    bool validFindPos = false;
                    for (int f = 0; !validFindPos && f < 20; f++)
                    {
                        //overlap test with already gen'ed items
                        bool validLoc = true;
                        foreach (KeyValuePair<GameObject, WPrefab> g in placedGenStuff)
                        {
                            float distance = Vector3.Distance(g.Key.transform.position, pos);
                            float requiredDist = 1;
                            if (sp.GetComponent<WPrefab>())
                            {
                                // Two items must be at least 1.2 times their radii sum apart, e.g.
                                // radii 2 and 3 need 6 units. A prefab without WPrefab needs only
                                // 1 unit.
                                requiredDist = (sp.GetComponent<WPrefab>().radius + g.Value.radius) * 1.2f;
                            }
                            if (distance < requiredDist)
                            {
                                validLoc = false;
                                break;
                            }
                        }

                        if (avoidDoors)
                        {
                            foreach (Door d in doors)
                            {
                                if (Vector3.Distance(d.gameObject.transform.position, pos) < 10)
                                {
                                    validLoc = false;
                                    break;
                                }
                            }
                        }

                        if (validLoc)
                        {
                            //if we have a valid loc, round down to mesh's location
                            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 2, NavMesh.AllAreas))
                            {
                                pos = hit.position;
                                validFindPos = true;
                            }
                        }
                        else
                        {
                            randCircle = Random.insideUnitCircle;
                            pos = new Vector3(randCircle.x * (generationArea.x / 2f), 0f, randCircle.y * (generationArea.y / 2f));
                            if (generationAnchor)
                            {
                                pos += generationAnchor.position;
                            }
                        }

                    }

                    if (!validFindPos)
                    {
                        tryCounter++;
                        continue;
                    }

                    //Instantiate
                    GameObject sp_inst = Instantiate(sp, pos, Quaternion.identity);
                    // Random.Range with ints excludes its upper bound, so the yaw is a whole
                    // degree from 0 to 358.
                    sp_inst.transform.eulerAngles = new Vector3(0f, Random.Range(0, 359), 0f);
                    // worldPositionStays true keeps the sampled position after parenting under
                    // Contents.
                    sp_inst.transform.SetParent(contentsTransform, true);

                    WPrefab prefab = sp_inst.GetComponent<WPrefab>();
                    // Items without WPrefab count as placed but are neither recorded nor stamped,
                    // so later items keep no distance from them.
                    if (prefab == null)
                    {
                        suceeded = true;
                        continue;
                    }
                    prefab.Unpack();
                    placedGenStuff.Add(sp_inst, prefab);

                    StampColor(prefab.stampColor, pos, prefab.radius);

                    suceeded = true;
                }
            }
        }

        /// <summary>
        /// Maps world x and z onto mask pixels as if the level is centred on the origin. With
        /// levelBounds.x 200 and a 200-pixel mask, x = 0 lands on column 100 and x = -100 on column
        /// 0.
        /// </summary>
        void StampColor(Color col, Vector3 pos, float radius)
        {
            //determine center point
            float xPercent = ((levelBounds.x / 2f) + pos.x) / (levelBounds.x * 1);
            float yPercent = ((levelBounds.y / 2f) + pos.z) / (levelBounds.y * 1);

            int stampX = Mathf.FloorToInt(xPercent * maskTexture.width);
            int stampY = Mathf.FloorToInt(yPercent * maskTexture.height);

            //stamping
            float percentage = 1f;
            float areaMod = 1.5f;
            //iterate through square area to save on compute/stamps
            for (int x = Mathf.Max(0, stampX - Mathf.RoundToInt(radius * areaMod)); x < Mathf.Min(maskTexture.width, stampX + Mathf.RoundToInt(radius * areaMod)); x++)
            {
                for (int y = Mathf.Max(0, stampY - Mathf.RoundToInt(radius * areaMod)); y < Mathf.Min(maskTexture.height, stampY + Mathf.RoundToInt(radius * areaMod)); y++)
                {

                    percentage = 1 - Vector2.Distance(new Vector2(x, y), new Vector2(stampX, stampY)) / (radius * areaMod);

                    percentage = Mathf.Clamp01(percentage);
                    // Colour is added, so overlapping stamps accumulate.
                    maskTexture.SetPixel(x, y, maskTexture.GetPixel(x, y) + col * percentage);
                }
            }


        }
    }
}
