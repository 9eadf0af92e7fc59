/*
 * Applies Pattern materials to a house's wall and floor renderers and remembers the current
 * pattern for each area. Init or Reset sets the starting patterns; until then both stored patterns
 * are null. SetPattern also updates the optional maker renderer with a scaled copy of the
 * material. When the player places a pattern, it records a stat or the resident's last decoration
 * time. The customized flags compare the stored patterns against the starting ones.
 */
using System.Collections.Generic;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Building
{
    /// <summary>
    /// This class keeps track of the walls and floors of a house.
    /// </summary>
    public class WallsFloors : MonoBehaviour
    {
        /// <summary>
        /// Used to look up the resident of the current location when the player changes a pattern.
        /// </summary>
        [SerializeField] private VillagerManager _villagerManager;

        public List<GameObject> wallObjects;
        public List<GameObject> floorObjects;

        private Pattern wallPattern;
        private Pattern floorPattern;

        public bool hasCustomizedWalls
        {
            // Before Init runs, wallPattern is null, so this reports true whenever a starting wall
            // pattern is assigned.
            get { return wallPattern != startWallMaterial; }
        }
        
        public bool hasCustomizedFloors
        {
            get { return floorPattern != startFloorMaterial; }
        }

        [SerializeField] private Pattern startFloorMaterial;
        [SerializeField] private Pattern startWallMaterial;
        
        /// <summary>
        /// Optional single renderers that get a per-call material copy instead of the shared
        /// pattern material.
        /// </summary>
        [SerializeField] private Renderer makerWall;
        [SerializeField] private Renderer makerFloor;


        public void Init()
        {
            SetPattern(startFloorMaterial);
            SetPattern(startWallMaterial);
        }
		
        /// <summary>
        /// This controls the materials that the walls or floors use. User input is not checked
        /// </summary>
        /// <param name="newPattern"></param>
        /// <param name="playerPlaced"></param>
        /// <returns>The previously used pattern, or null if there was none, it was a starting pattern or the new pattern is invalid</returns>
        public UnityEngine.Object SetPattern(Pattern newPattern, bool playerPlaced = false)
        {
            if (newPattern == null)
            {
                WSDebug.LogWarning("Trying to set null walls/floor patter");
                return null;
            }
            else if (newPattern.area != PatternType.Floor
                && newPattern.area != PatternType.Wall)
            {
                return null;
            }

            // Picks the floor or wall set of objects, maker renderer and current pattern from the
            // new pattern's area; only these two areas get past the checks above.
            var intendedMesh = (newPattern.area == PatternType.Floor) ? floorObjects : wallObjects;
            var intendedMaker = (newPattern.area == PatternType.Floor) ? makerFloor : makerWall;
            var oldPattern = (newPattern.area == PatternType.Floor) ? floorPattern : wallPattern;

            UnityEngine.Object prev = (newPattern.area == PatternType.Floor) ? floorPattern : wallPattern as UnityEngine.Object;

            if (intendedMesh == null)
            {
                WSDebug.LogWarning("Missing mesh to set pattern on: " + newPattern.area.ToString());
                return null;
            }

            foreach (GameObject obj in intendedMesh)
            {
                if (!obj.GetComponent<Renderer>())
                {
                    WSDebug.LogWarning("Walls Floors trying to set material on " + obj.gameObject.name + " but no renderer!", obj.gameObject);
                    continue;
                }
                // Renderer.materials hands back an array, so slot 0 is replaced and the array is
                // assigned back for the change to apply.
                Material[] materials = obj.GetComponent<Renderer>().materials;
                materials[0] = newPattern.patternMaterial;
                obj.GetComponent<Renderer>().materials = materials;
            }

            if (intendedMaker != null)
            {
                //Create instance of requested material
                Material tempMaterial = new Material(newPattern.patternMaterial);
                // The copy has world projection and parallax turned off and is tiled by the
                // maker's size instead. For example, a bounds width of 4 with an x repeat of 2
                // gives a scale of 8. Depth uses bounds z, because the surface lies flat in X and
                // Z.
                tempMaterial.SetFloat("_WorldProject", 0);
                tempMaterial.SetFloat("_UseParallax", 0);

                // THis aligns the material with the actual floor 
                float xScale = intendedMaker.bounds.size.x * tempMaterial.GetVector("_ProjectionRepeats").x;
                float yScale = intendedMaker.bounds.size.z * tempMaterial.GetVector("_ProjectionRepeats").y;
                tempMaterial.mainTextureScale = new Vector2(xScale, yScale);

                intendedMaker.material = tempMaterial;
            }
            else if (playerPlaced)
            {
                // The interior-change stat is only counted on this branch, so it is counted only
                // when no maker renderer is set for that area.
                GameStats.IncrementStat("house_interior_changes", 1);
            }

            // When an old pattern exists, the value returned becomes its GameObject rather than
            // the component.
            if (oldPattern && oldPattern.gameObject) 
            {
				prev = oldPattern.gameObject;
			}

            Pattern oldFloorPattern = floorPattern;
            switch(newPattern.area)
            {
                case PatternType.Floor:
                    floorPattern = newPattern;
                    break;
                case PatternType.Wall:
                    // For a wall change, this variable holds the previous wall pattern, so the
                    // check below always compares against the previous pattern of the same area.
                    oldFloorPattern = wallPattern;
                    wallPattern = newPattern;
                    break;
                default: break;
            }

            // The resident's last decoration time is set only for player changes that actually
            // alter the pattern.
            if (playerPlaced && oldFloorPattern != newPattern)
            {
                GameLocation location = FindObjectOfType<GameLocation>();
                VillagerData resident = _villagerManager.GetResidentForBuilding(location.locationData.name);
                if (resident)
                {
                    resident.status.saveData.lastHouseDecoration = Globals.gameWorldPlayTime;
                }
            }

            GameObject newObj = prev as GameObject;
            if (newObj)
            {
                Pattern pat = newObj.GetComponent<Pattern>();
                // Returns null when the replaced pattern's guid matches either starting pattern.
                if (pat.guid == startFloorMaterial.guid || pat.guid == startWallMaterial.guid)
                {
                    return null;
                }
            }
            return prev;
        }


		/// <summary>
		/// Get the Pattern used on the floor or wall
		/// </summary>
		public Pattern GetPattern(PatternType location)
		{
            switch (location)
			{
				case PatternType.Floor: return floorPattern;
				case PatternType.Wall: return wallPattern;
				default: break;
			}

            // Any area other than Floor or Wall gives null.
            return null;
		}

		/// <summary>
		/// Restores the starting materials and patterns without touching the maker renderers, the
		/// stat or the resident's data.
		/// </summary>
		public void Reset()
        {
            foreach (var obj in floorObjects)
            {
                // Assigning .material replaces only the first material slot of each floor
                // renderer.
                obj.GetComponent<Renderer>().material = startFloorMaterial.patternMaterial;
            }
            ChangeWalls(startWallMaterial);

            wallPattern = startWallMaterial;
            floorPattern = startFloorMaterial;
        }

        /// <summary>
        /// Unlike SetPattern, this does not skip objects that have no Renderer.
        /// </summary>
        private void ChangeWalls(Pattern newPattern)
        {
            foreach (var obj in wallObjects)
            {
                Material[] materials = obj.GetComponent<Renderer>().materials;
                materials[0] = newPattern.patternMaterial;
                obj.GetComponent<Renderer>().materials = materials;
            }
        }
    }
}
