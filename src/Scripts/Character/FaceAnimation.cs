/*
 * Emotion assets bundle face textures, shader toggles, a look angle and optional FX prefabs, and
 * sets group them for one character. The component writes the current emotion into a head
 * material's shader properties and blinks at random. Setup runs in Start only when there is no
 * Villager component; otherwise SetupCharacter must be called. Either path builds the name lookup,
 * picks the material, applies the default emotion and schedules UpdateFace every 0.2 s. Mouth
 * flapping is a separate coroutine that rotates mouthJoint around x along a curve while it is on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Character
{
    [CreateAssetMenu(fileName = "FaceEmotionSet", menuName = "Wonderville/Face Emotion Set", order =0)]
    public class FaceEmotionSet : ScriptableObject
    {
        public List<FaceEmotion> faces;
    }

    [CreateAssetMenu(fileName = "FaceEmotion", menuName = "Wonderville/Face Emotion", order = 1)]
    public class FaceEmotion : ScriptableObject
    {
        public Texture2D eyeTexture;
        public Texture2D irisTexture;
        public bool allowBlink;
        public bool overlayEyes;
        public bool tintEyes;
        public Vector2 lookAngle;
        public Texture2D browTexture;

        [Header("Mouth")]
        public Texture2D mouthTexture;
        public bool tintMouthTexture;

        public GameObject moodFXPrefab;
        public GameObject emoteFXPrefab;
        public bool attachFX;
    }

    public class FaceAnimation : FaceAnimationBase
    {
        public Material headMaterial;
        /// <summary>
        /// This is the material every call writes to. In Start it is the headMaterial asset itself;
        /// in SetupCharacter it is a per-character copy when instantiateMaterial is true.
        /// </summary>
        private Material _headMaterial;
        [HideInInspector]
        public SkinnedMeshRenderer headMesh;

        private bool isBlinking = false;
        private float timeSinceBlink = 0f;

        private FaceEmotion currentEmotion;
        public FaceEmotion defaultEmotion;
        public FaceEmotionSet faces;
        Dictionary<string, FaceEmotion> _faceLookup;
        GameObject emotionFX;
        public Transform emotionFXAttach;

        [Tooltip("Only accept Animation Events using String Emotions, used to differentiate between villagers (where this is true) and avatar. We share animations between villagers and avatar, but their face emotions are setup differently"), SerializeField]
        bool animEventStringsOnly=true;

        [SerializeField]
        bool instantiateMaterial=true;

        [Header("Mouth Flapping")]
        public Transform mouthJoint;
        public float maxMouthRotation;
        [SerializeField]
        private AnimationCurve mouthFlapAnimation;
        [SerializeField]
        private float mouthFlapSpeed;

        private Coroutine mouthFlapRoutine;
        private bool flappingMouth;
        private Vector3 mouthStartEuler;

        private void Start()
        {
            if (GetComponent<Villager>() == null)
            {
                GenerateLookup();

                _headMaterial = headMaterial;
                _headMaterial.SetFloat("_Blinking", 0f);
                SetEmotion(defaultEmotion);
                InvokeRepeating("UpdateFace", 0f, 0.2f);

                if (mouthJoint) mouthStartEuler = mouthJoint.localEulerAngles;
            }
        }

        public void SetupCharacter()
        {
            GenerateLookup();

            if (instantiateMaterial)
            {
                // The copy keeps this character's emotion changes off the shared asset. It is
                // assigned to the head mesh and to the LookAround eye material, so both show the
                // same instance.
                _headMaterial = Instantiate(headMaterial);
                if (headMesh) headMesh.sharedMaterial = _headMaterial;

                LookAround look = GetComponentInChildren<LookAround>();
                if (look) look.eyeMaterial = _headMaterial;
            }

            if (mouthJoint) mouthStartEuler = mouthJoint.localEulerAngles;

            _headMaterial.SetFloat("_Blinking", 0f);
            SetEmotion(defaultEmotion);
            InvokeRepeating("UpdateFace", 0f, 0.2f);
        }

        void GenerateLookup()
        {
            _faceLookup = new Dictionary<string, FaceEmotion>();

            if (faces)
            {
                foreach(FaceEmotion f in faces.faces)
                {
                    // The key is the text after the last underscore, lower-cased: an asset named
                    // "Face_Happy" gives "happy". A name with no underscore uses the whole name.
                    // Two assets with the same suffix make Add throw.
                    string[] splitName = f.name.Split('_');
                    _faceLookup.Add(splitName[splitName.Length-1].ToLowerInvariant(), f);
                }
            }
        }

        private void Update()
        {
            timeSinceBlink += Time.deltaTime;
        }

        void UpdateFace()
        {
            // An emotion with allowBlink false freezes blinking, including an eye left mid-blink.
            // A null current emotion still allows blinking.
            if (currentEmotion && !currentEmotion.allowBlink) return;

            // A blink lasts one tick: the next call, 0.2 s later, reopens the eyes.
            if (isBlinking)
            {
                _headMaterial.SetFloat("_Blinking", 0f);
                isBlinking = false;
            }
            else
            {
                // The integer Range excludes its upper bound, so blink is 0 to 5 and each tick has
                // a 1 in 6 chance. A blink also needs at least 1 s since the last blink or emotion
                // change.
                int blink = UnityEngine.Random.Range(0, 6);

                if (blink >= 5)
                {
                    if (timeSinceBlink < 1f) return;
                    Blink();
                }
            }
        }

        public void Blink()
        {
            _headMaterial.SetFloat("_Blinking", 1f);
            isBlinking = true;
            timeSinceBlink = 0f;
        }

        public override void SetEmotion(FaceEmotion emotion)
        {
            // Setting the same asset again is a no-op, so the FX is not destroyed and respawned.
            if (emotion == currentEmotion) return;

            currentEmotion = emotion;

            if (emotionFX) Destroy(emotionFX);

            _headMaterial.SetFloat("_Blinking", 0f);
            isBlinking = false;
            timeSinceBlink = 0f;

            // A null texture field leaves the material's previous texture in place. The eye
            // toggles and the look angle below are always overwritten.
            if (currentEmotion.mouthTexture)
            {
                _headMaterial.SetTexture("_MouthTex", currentEmotion.mouthTexture);
                _headMaterial.SetFloat("_TintMouth", currentEmotion.tintMouthTexture ? 1f : 0f);
            }

            if(currentEmotion.browTexture)
            {
                _headMaterial.SetTexture("_BrowTex", currentEmotion.browTexture);
            }

            if (currentEmotion.eyeTexture)
            {
                _headMaterial.SetTexture("_EyeBaseTex", currentEmotion.eyeTexture);
            }
            if (currentEmotion.irisTexture)
            {
                _headMaterial.SetTexture("_EyeIrisTex", currentEmotion.irisTexture);
            }

            _headMaterial.SetFloat("_OverlayEyes", currentEmotion.overlayEyes ? 1f : 0f);
            _headMaterial.SetFloat("_TintEyes", currentEmotion.tintEyes ? 1f : 0f);
            _headMaterial.SetVector("_LookAngle", currentEmotion.lookAngle);

            if (currentEmotion.emoteFXPrefab)
            {
                // The FX spawns at the attach point's world position, so emotionFXAttach must be
                // set whenever an emotion has an emoteFXPrefab. With attachFX it is parented and
                // zeroed locally so it follows the attach point.
                emotionFX = Instantiate(currentEmotion.emoteFXPrefab, emotionFXAttach.transform.position, Quaternion.identity);
                if (currentEmotion.attachFX)
                {
                    emotionFX.transform.SetParent(emotionFXAttach, true);
                    emotionFX.transform.localPosition = Vector3.zero;
                }
            }
        }

        public override void SetEmotion(string emoteName)
        {
            // When animEventStringsOnly is false, every name-based call is ignored, including
            // lookup misses.
            if (!animEventStringsOnly) return;

            // The match ignores case, because the keys and the incoming name are both lower-cased.
            if (_faceLookup.ContainsKey(emoteName.ToLowerInvariant()) == false)
            {
                WSDebug.LogWarning("Cannot set face with name: " + emoteName, gameObject);
                return;
            }

            SetEmotion(_faceLookup[emoteName.ToLowerInvariant()]);
        }

        //change to default emotion
        public override void Reset()
        {
            SetEmotion(defaultEmotion);
        }

        /// <summary>
        /// Repeating the current state does nothing, so at most one flap routine runs. Stopping
        /// restores the joint to the rotation recorded at setup.
        /// </summary>
        public void SetMouthFlapping(bool flapping)
        {
            if (!mouthJoint) return;

            if (flapping == false && mouthFlapRoutine != null)
            {
                flappingMouth = false;
                StopCoroutine(mouthFlapRoutine);
                mouthFlapRoutine = null;

                mouthJoint.localEulerAngles = mouthStartEuler;
            }
            else if(flapping == true && mouthFlapRoutine == null)
            {
                mouthFlapRoutine = StartCoroutine(FlapMouth());
            }
        }

        IEnumerator FlapMouth()
        {
            flappingMouth = true;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0f;

            Vector3 mouthRotation = mouthStartEuler;

            while (flappingMouth)
            {
                // t loops over [0,1). One cycle takes 1/mouthFlapSpeed seconds: with a speed of 2,
                // t hits 1 after 0.5 s and resets to 0, discarding the overshoot. The curve value
                // scales maxMouthRotation and is added to the starting x angle.
                mouthRotation.x = mouthStartEuler.x + (mouthFlapAnimation.Evaluate(t / 1f) * maxMouthRotation);
                mouthJoint.localEulerAngles = mouthRotation;
                t += Time.deltaTime * mouthFlapSpeed;

                if (t >= 1f) t = 0f;

                yield return wait;
            }
        }

        /// <summary>
        /// The enum value's name, lower-cased, must match an asset's suffix key. Without a match
        /// this returns null.
        /// </summary>
        public FaceEmotion GetEmotion(Emotion emotion)
        {
            if (_faceLookup.ContainsKey(emotion.ToString().ToLowerInvariant()))
            {
                return _faceLookup[emotion.ToString().ToLowerInvariant()];
            }

            return null;
        }
    }
}
