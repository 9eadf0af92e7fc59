// Stand-in for Screen Space Cloud Shadow (not the package): the shadow's settings, kept; nothing is drawn.
using UnityEngine;

public class ScreenSpaceCloudShadow : MonoBehaviour
{
    public Texture cloudTexture;
    public Vector2 cloudTiling = Vector2.one;
    public Vector2 cloudWindSpeed;
    public Color shadowColor = Color.black;
    public float shadowIntensity = 1f;
}
