/*
 * ScriptableObject asset, created from the Create menu, that holds a build's version string and
 * which kind of build it is.
 */
using UnityEngine;

namespace Dallalor.Core
{
    [CreateAssetMenu(fileName = "BuildInfo", menuName = "Wonderville/Build Info", order = 1)]
    public class BuildInfo : ScriptableObject
    {
        public enum BuildType
        {
            Demo,
            EarlyAccess,
            STEAM,
            WEB
        }

        public string versionNumber;
        public BuildType buildType;
    }
}
