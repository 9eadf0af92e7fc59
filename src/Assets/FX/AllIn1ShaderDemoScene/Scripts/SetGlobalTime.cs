using UnityEngine;

namespace AllIn1SpriteShader
{
    //Note that this script is configured to run in Edit mode!!

    [ExecuteInEditMode]
    public class SetGlobalTime : MonoBehaviour
    {
        private int globalTime;

        // Start is called before the first frame update
        void Start()
        {
            // The ID is looked up once here so Update does not hash the name every frame.
            globalTime = Shader.PropertyToID("globalUnscaledTime");
        }

        // Update is called once per frame
        void Update()
        {
            // Divided by 20, so after 60 seconds shaders read 3.
            Shader.SetGlobalFloat(globalTime, Time.time / 20);
        }
    }
}
