// Stand-in for Amplify Occlusion (not Amplify): the effect's settings, kept; nothing is drawn.
using UnityEngine;

public class AmplifyOcclusionEffect : MonoBehaviour
{
    public float Intensity = 1f;
}
