/*
 * Shows a town building in one of three states (before building, under construction or complete)
 * by toggling three child groups. Start reads the build start day from instance settings. No start
 * day means pre-build, and fewer than buildDuration game days since the start means under
 * construction. Otherwise the building is complete, which also records a "_complete" flag, and
 * ignoreSetting forces this state. initialised tells other code that the state has been chosen.
 * While the building is under construction, ShuntConstruction moves level items out of its
 * footprint onto free navmesh spots or destroys them.
 */
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.World
{
    public class TownBuilding : MonoBehaviour
    {
        [SerializeField] private WorldTime worldTime;
        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private string buildingID;
        [SerializeField] private GameObject preBuildItems;
        [SerializeField] private GameObject underConstructionItems;
        [SerializeField] private GameObject completedItems;
        [SerializeField] private int buildDuration = 4;
        [SerializeField] private bool ignoreSetting = false;
        [SerializeField] private BoxCollider intersectDetectCollider;
        private bool underConstruction;
        [HideInInspector] public bool initialised;

        private void Start()
        {
            // Forced completion leaves preBuildItems as they are.
            if (ignoreSetting)
            {
                underConstructionItems.SetActive(false);
                completedItems.SetActive(true);
                initialised = true;
                return;
            }

            var buildingStart = instanceSettings.Get(buildingID + "_build_start");

            // Empty text or the text "null" means construction hasn't started.
            if (!string.IsNullOrEmpty(buildingStart) && buildingStart != "null")
            {
                var startDate = int.Parse(buildingStart);

                // Example: started on day 10 with a duration of 4, days 10 to 13 show construction
                // and day 14 onward shows the finished building.
                if (worldTime.GetPlaytimeGameDays() < startDate + buildDuration)
                {
                    preBuildItems.SetActive(false);
                    underConstructionItems.SetActive(true);
                    completedItems.SetActive(false);

                    underConstruction = true;

                    initialised = true;
                }
                else if (worldTime.GetPlaytimeGameDays() >= startDate + buildDuration || ignoreSetting)
                {
                    preBuildItems.SetActive(false);
                    underConstructionItems.SetActive(false);
                    completedItems.SetActive(true);

                    instanceSettings.Set(buildingID + "_complete", "true");

                    initialised = true;
                }
            }
            else
            {
                preBuildItems.SetActive(true);
                underConstructionItems.SetActive(false);
                completedItems.SetActive(false);

                initialised = true;
            }
        }

        public void ShuntConstruction()
        {
            if (!underConstruction)
            {
                return;
            }

            ShuntIntersectingObjects();
        }


        private void ShuntIntersectingObjects()
        {
            var level = FindObjectOfType<GameLocation>();

            // The box cast starts 5 units above the collider and sweeps 10 units down, using the
            // footprint's size and rotation.
            var center = intersectDetectCollider.transform.position + new Vector3(0.0f, 5.0f, 0.0f);
            var extents = intersectDetectCollider.bounds;
            var hits = Physics.BoxCastAll(center, extents.size / 2.0f, -Vector3.up,
                intersectDetectCollider.transform.rotation, 10.0f);

            foreach (var hit in hits)
            {
                // Only objects in the level's contents are moved; anything else the cast hits is
                // left alone.
                if (!Globals.levelManager.GetLevelContents().Contains(hit.collider.gameObject))
                {
                    continue;
                }

                var i = 0;
                var navhit = new NavMeshHit();

                for (; i < 40; i++)
                {
                    // The search radius grows with each try: Lerp(2, 40, i / 40) gives 2 at i 0,
                    // 21 at i 20 and about 39 at i 39.
                    if (NavMesh.SamplePosition(hit.collider.transform.position, out navhit, Mathf.Lerp(2.0f, 40.0f, i / 40.0f), NavMesh.AllAreas))
                    {
                        break;
                    }
                }

                // Items with no navmesh nearby are destroyed, and a warning is logged.
                if (i == 40 || !navhit.hit)
                {
                    WSDebug.LogWarning("Failed to find new nav position for item " + Loc.Translate(hit.collider.gameObject), gameObject);
                    Destroy(hit.collider.gameObject);
                    continue;
                }

                i = 0;
                var pos = navhit.position;
                var initpos = pos;

                // Tries up to 30 random offsets whose radius equals the try count, so try 0 tests
                // the navmesh point itself and try 29 tests points up to 29 units away.
                while (i < 30)
                {
                    pos = initpos + (new Vector3(Random.insideUnitCircle.x, 0.0f, Random.insideUnitCircle.y) * (i));


                    var center2 = pos + new Vector3(0.0f, 5.0f, 0.0f);
                    var extents2 = hit.collider.bounds;
                    var hits2 = Physics.BoxCastAll(center2, extents2.size / 2.0f, -Vector3.up,
                        hit.collider.gameObject.transform.rotation, 10.0f);

                    // A spot is accepted when nothing the box cast hits is a direct child of the
                    // location's contents transform and a navmesh point lies within 2 units; that
                    // point then becomes the position.
                    if (hits2.All(h => h.collider.gameObject.transform.parent != level.contentsTransform)
                        && NavMesh.SamplePosition(pos, out navhit, 2.0f, NavMesh.AllAreas))
                    {
                        pos = navhit.position;
                        break;
                    }

                    i++;
                }

                // Items with no free spot after 30 tries are destroyed instead of being left
                // inside the building.
                if (i == 30)
                {
                    WSDebug.LogWarning("Failed to find new collider-free location for " + Loc.Translate(hit.collider.gameObject), gameObject);
                    Destroy(hit.collider.gameObject);
                    continue;
                }

                hit.collider.gameObject.transform.position = pos;
            }
        }
    }
}
