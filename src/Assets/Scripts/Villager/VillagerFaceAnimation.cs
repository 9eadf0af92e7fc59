/*
 * Drives a villager's face by swapping the eye texture on a per-instance copy of the head material
 * and toggling its blink parameter on a timer. Start builds the emotion lookup and the material
 * copy, applies the normal face and launches the blink loop. SetEmotion waits out any blink in
 * progress, and calls made before Start are ignored, since Start applies the normal face itself.
 * PlayEmotionFX spawns a temporary effect beside the head, one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Character
{
    public class VillagerFaceAnimation : FaceAnimationBase
    {
        [SerializeField] private List<FaceEmotion> faces;
        [HideInInspector] public Material headMaterial;
        private Material _headMaterial;
        [HideInInspector] public SkinnedMeshRenderer headMesh;
        [HideInInspector] public Dictionary<Emotion, FaceEmotion> emotionLookup;

        private bool isBlinking;
        
        private FaceEmotion currentEmotion;
        private GameObject emotionFX;

        private void Start()
        {
            // Each face's name is parsed case-insensitively as an Emotion, so a name matching no
            // Emotion throws, and two faces for the same Emotion make Add throw.
            emotionLookup = new Dictionary<Emotion, FaceEmotion>();

            foreach (FaceEmotion face in faces)
            {
                Emotion emotion = (Emotion)Enum.Parse(typeof(Emotion), face.name, true);
                emotionLookup.Add(emotion, face);
            }
            
            // Copied so shader changes here affect only this villager; LookAround receives the
            // same copy, so eye movement and expression act on one material.
            _headMaterial = Instantiate(headMaterial);

            LookAround look = GetComponentInChildren<LookAround>();
            if (look)
            {
                look.eyeMaterial = _headMaterial;
            }
            
            headMesh.sharedMaterial = _headMaterial;
            
            SetEmotion(Emotion.normal);

            StartCoroutine(BlinkUpdate());
        }

        /// <summary>
        /// With no current emotion it waits 2 to 5 whole seconds, because the int overload of Range
        /// excludes 6. Otherwise it starts a blink every 1 to 2 seconds when the emotion allows
        /// blinking.
        /// </summary>
        private IEnumerator BlinkUpdate()
        {
            while (true)
            {
                if (!currentEmotion)
                {
                    yield return new WaitForSeconds(UnityEngine.Random.Range(2, 6));
                    continue;
                }
                
                if (currentEmotion.allowBlink)
                {
                    StartCoroutine(Blink());
                }
                yield return new WaitForSeconds(UnityEngine.Random.Range(1.0f, 2.0f));
            }
        }

        /// <summary>
        /// Closes the eyes through the _Blinking shader float for 0.2 seconds, and isBlinking stays
        /// set for that span so SetEmotion defers.
        /// </summary>
        private IEnumerator Blink()
        {
            isBlinking = true;
            _headMaterial.SetFloat("_Blinking", 1f);
            yield return new WaitForSeconds(0.2f);
            _headMaterial.SetFloat("_Blinking", 0f);
            isBlinking = false;
        }
        
        public override void SetEmotion(Emotion emotion)
        {
            if (emotionLookup != null && !emotionLookup.ContainsKey(emotion))
            {
                WSDebug.LogWarning("Cannot show emotion: " + emotion.ToString().ToLowerInvariant(), gameObject);
                return;
            }
        
            if (isBlinking)
            {
                StartCoroutine(DelayEmotion(emotion));
                return;
            }
            if (!_headMaterial) // If this stuff hasn't initialised yet we will run this from Start()
                return;
            // Clears the blink state before applying the new eye texture.
            _headMaterial.SetFloat("_Blinking", 0f);
            
            if (emotionLookup.ContainsKey(emotion))
            {
                currentEmotion = emotionLookup[emotion];
            }
            else
            {
                currentEmotion = emotionLookup[Emotion.normal];
            }
            _headMaterial.SetTexture("_EyeBackTex", currentEmotion.eyeTexture);
        }

        /// <summary>
        /// Polls every frame until the blink ends, then retries SetEmotion.
        /// </summary>
        private IEnumerator DelayEmotion(Emotion emotion)
        {
            while (isBlinking)
            {
                yield return null;
            }
            SetEmotion(emotion);
        }
        
        // Requires a villager reference
        public override void PlayEmotionFX(Emotion emotion, float duration)
        {
            if (!emotionLookup.ContainsKey(emotion))
            {
                WSDebug.LogWarning("Cannot show emotion: " + emotion.ToString().ToLowerInvariant(), gameObject);
                return;
            }
            // Only one effect may exist at a time, so a request made while one still lives is
            // dropped.
            if (emotionFX)
            {
                return;
            }

            if (emotionLookup[emotion].emoteFXPrefab)
            {
                emotionFX = Instantiate(emotionLookup[emotion].emoteFXPrefab);
                // The effect is parented beside the head mesh with its prefab-local transform
                // kept. Destroying it after duration seconds makes emotionFX test false again for
                // the next call.
                emotionFX.transform.SetParent(headMesh.transform.parent, false);
                Destroy(emotionFX, duration);
            }
        }

        /// <summary>
        /// Returns null, with a warning, for an emotion that has no face.
        /// </summary>
        public FaceEmotion GetEmotionData(Emotion emotion)
        {
            if (!emotionLookup.ContainsKey(emotion))
            {
                WSDebug.LogWarning("Couldn't find emotion data for: " + emotion.ToString());
                return null;
            }
            return emotionLookup[emotion];
        }
    }
}
