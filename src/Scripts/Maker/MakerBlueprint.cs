/*
 * Describes one kind of creatable object: its rules, unlock price, collider and nav-obstacle
 * options, and guide meshes. Awake hides objects that should not show while making. SetupGuides
 * spawns guide meshes at locators and must run before their visibility is toggled. CheckRules
 * passes a creation only when every rule passes, stopping at the first failure.
 */
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Maker
{
    public class MakerBlueprint : MonoBehaviour
    {
        public string id;
        public string customNameOverride;
        public bool translateCustomName;

        [Tooltip(
            "Make an instance of this object and use it as the starting point when spawning custom content based on this blueprint. This is so we retain important components")]
        public bool useAsTemplate;

        public List<BlueprintRule> rules;

        public int unlockPrice;

        [SerializeField] private List<GameObject> hideWhileMaking;

        private List<GameObject> guideMeshes;
        [SerializeField] private GameObject guideMeshPrefab;
        [SerializeField] private List<Transform> guideMeshLocators;

        public List<SettingChange> settingsChangesOnSave;

        [Header("Collider")] public bool overrideBoxColliderSize;

        public Vector3 boxColliderSize;

        [Header("NavMesh")]
        public bool createNavBlocker = true;
        
        [Tooltip("Size overrides let us adjust the generated nav obstacle's sizes")]
        public Vector3 navMeshObstacleSizeOverrides;
        
        [Tooltip("Let's us control center of generated navmesh obstacle")]
        public Vector3 navMeshObstacleCenterOverride;

        [Header("World altering objects")] 
        public bool meshCollision;

        public bool groundObject;

        /// <summary>
        /// True when at least one guide locator exists; the location's own avatar guide is then
        /// kept hidden.
        /// </summary>
        public bool hasAvatarGuide => guideMeshLocators != null && guideMeshLocators.Count > 0;

        private void Awake()
        {
            if (hideWhileMaking != null)
            {
                foreach (GameObject o in hideWhileMaking)
                {
                    o.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Each call instantiates a new set of guide meshes parented under the locators and
        /// replaces the list that SetGuideMeshVisibility iterates.
        /// </summary>
        public void SetupGuides(bool setVisible, MakerLocationPrefab location)
        {
            guideMeshes = new List<GameObject>();
            foreach (Transform locator in guideMeshLocators)
            {
                GameObject guide = Instantiate(guideMeshPrefab, locator);
                guideMeshes.Add(guide);
            }

            SetGuideMeshVisibility(setVisible);
            location.SetAvatarGuideVisible(setVisible && !hasAvatarGuide);
        }

        public bool CheckRules(MakerCreation creation)
        {
            // The rule check is skipped only inside the editor when the maker's dontCheckRules is
            // set; an empty rules list passes.
            if (creation.maker.dontCheckRules && Application.isEditor) return true;
            foreach (BlueprintRule br in rules)
            {
                if(!br.Check(creation)) return false;
            }

            return true;
        }

        public void SetGuideMeshVisibility(bool visible)
        {
            foreach (GameObject mesh in guideMeshes)
            {
                mesh.SetActive(visible);
            }
        }
    }
}
