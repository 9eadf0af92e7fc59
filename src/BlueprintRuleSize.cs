/*
 * Rule that builds one mesh of the whole creation and compares its bounds with per-axis limits,
 * either as maximums or as minimums. Each check shows the built mesh on the maker's debug mesh. In
 * SizeLimit mode the first check also creates a cube scaled to the limits as a guide, which stays
 * until CleanUpScene destroys it. The rule passes unless some axis breaks its limit.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Dallalor.Maker
{
    [CreateAssetMenu(fileName = "BPRule_Size", menuName = "Blueprints/Rule: Size", order = 1)]
    public class BlueprintRuleSize : BlueprintRule
    {
        /// <summary>
        /// Per-axis limits, used as maximums or minimums depending on mode. They also set the guide
        /// cube's scale and appear in the rule label with an m suffix.
        /// </summary>
        public Vector3 scaleLimits;
        private MeshInfo mesh;
        /// <summary>
        /// Guide cube kept across checks. It is created only in SizeLimit mode and destroyed only
        /// by CleanUpScene.
        /// </summary>
        private GameObject boundsMesh;

        public enum Mode
        {
            SizeLimit,
            MinimumSize,
        };

        public Mode mode = Mode.SizeLimit;
        
        public override string GetRuleInfo()
        {
            return "<b>" + (mode == Mode.SizeLimit ? Loc.Translate("rule_max_size") : Loc.Translate("rule_min_size")) + "</b> " + $"{scaleLimits.x}m x {scaleLimits.y}m x {scaleLimits.z}m";
        }

        public override bool Check(MakerCreation creation)
        {
            // Set when any axis breaks its limit; the method returns its inverse.
            bool result = false;
            switch (mode)
            {
                case Mode.SizeLimit:

                    if (!boundsMesh)
                    {
                        // The cube is raised by half the height limit so its base sits at the
                        // creation's origin. It is scaled to 90% of the limits, and its collider
                        // is removed so it takes no part in physics.
                        boundsMesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        boundsMesh.transform.position = creation.transform.position + new Vector3(0, scaleLimits.y / 2, 0);
                        boundsMesh.transform.localScale = scaleLimits * 0.9f;
                        boundsMesh.name = "Rule: " + mode + " bounds box";
                        Object.Destroy(boundsMesh.GetComponent<Collider>());
                    }
                    
                    mesh = creation.meshBuilder.BuildMesh();
                    // The debug mesh is offset by the creation's height and turned 180 degrees
                    // about Y before it is given the new mesh.
                    creation.maker.debugMesh.transform.position = new Vector3(0f, -creation.transform.position.y, 0f);
                    creation.maker.debugMesh.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
                    creation.maker.debugMesh.mesh = mesh.mesh;

                    // Example: limits (2,3,2) and a bounds size of (1.5,3.2,1) break only y, which
                    // is enough to fail the rule.
                    if (mesh.mesh.bounds.size.x > scaleLimits.x)
                    {
                        result = true;
                    }
                    if (mesh.mesh.bounds.size.y > scaleLimits.y)
                    {
                        result = true;
                    }
                    if (mesh.mesh.bounds.size.z > scaleLimits.z)
                    {
                        result = true;
                    }
                    // The built mesh is destroyed after measuring so that repeated checks don't
                    // accumulate meshes.
                    Destroy(mesh.mesh);
                    break;

                case Mode.MinimumSize:
                    mesh = creation.meshBuilder.BuildMesh();
                    creation.maker.debugMesh.transform.position = new Vector3(0f, -creation.transform.position.y, 0f);
                    creation.maker.debugMesh.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
                    creation.maker.debugMesh.mesh = mesh.mesh;

                    // Example: minimums (1,1,1) and a bounds size of (2,0.5,2) break only y, so
                    // the rule fails.
                    if (mesh.mesh.bounds.size.x < scaleLimits.x)
                    {
                        result = true;
                    }
                    if (mesh.mesh.bounds.size.y < scaleLimits.y)
                    {
                        result = true;
                    }
                    if (mesh.mesh.bounds.size.z < scaleLimits.z)
                    {
                        result = true;
                    }
                    Destroy(mesh.mesh);
                    break;
            }

            if (result)
                return false;
            return true;
        }

        public override void CleanUpScene()
        {
            Destroy(boundsMesh);
        }
    }
}
