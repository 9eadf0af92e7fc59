/*
 * Sets two global shader floats once at start, affecting every shader that reads them.
 */
using UnityEngine;

namespace Dallalor.Player
{
    public class MineLighting : MonoBehaviour
    {
        private void Start()
        {
            Shader.SetGlobalFloat("_SpriteMultiplier", 0.6f);
            Shader.SetGlobalFloat("_GlobalFresnelMultiplier", 0.4f);
        }
    }
}
