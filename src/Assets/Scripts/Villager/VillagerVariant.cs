/*
 * Per-model component describing a villager body: its meshes, materials, faces, mouth joint, size
 * and default clothing. Its only behaviour is in Start, which rebinds an optional extra skinned
 * mesh onto the body's skeleton so the two deform together.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Player;
using UnityEngine;
using Dallalor.World;
using UnityEngine.Serialization;

namespace Dallalor.Character
{
    public class VillagerVariant : MonoBehaviour
    {
        [HideInInspector] public Villager villager;
        public SkinnedMeshRenderer bodyMesh; // Body skeleton of this village, all decoration skeletons are indexed using this
        public List<Pattern> defaultClothing;
        
        [Header("Movement")]
        public BodySize bodySize;
        public bool aiOff;
        public Vector3 colliderScale;
        public bool dontBlendToFaceDialog;
        
        public enum BodySize { Medium, Tall, Small }

        [Header("Conversation")] public float voicePitch = 1.0f;
        
        // Looking around
        public Material headMaterial;
        public SkinnedMeshRenderer headMesh;
        
        // Emoting
        public Transform emoteFXAttach;
        public FaceEmotion defaultEmotion;
        public FaceEmotionSet faces;

        // Head
        [Header("Mouth Animation")]
        public Transform mouthJoint;
        public float maxMouthRotation;

        [Header("Appearance Change")] [SerializeField] public Material residentBodyMaterial;

        [Header("Skinned sub-objects")] 
        
        [SerializeField] private SkinnedMeshRenderer skinnedObjectRenderer;
        
        private void Start()
        {
            // Try and map this mesh's bones onto the original skeleton. In most cases this should work, 
            // but it is possible that some characters will have to be imported into Unity and have their skeletons fixed
            if (skinnedObjectRenderer)
            {
                // Moved under the body's parent with its local transform kept, so it sits in the
                // same hierarchy as the skeleton it is about to use.
                skinnedObjectRenderer.transform.SetParent(bodyMesh.transform.parent, false);
                
                // Body bones are keyed by GameObject name, and a repeated name keeps the last bone
                // listed.
                Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
                foreach (Transform bone in bodyMesh.bones)
                {
                    bonesByName[bone.gameObject.name] = bone;
                }
                
                var newBones = new Transform[skinnedObjectRenderer.bones.Length];
                // Each bone of the extra mesh is replaced by the body bone of the same name; for
                // example, its "Spine" becomes the body's "Spine" transform. At the first name
                // with no match the loop logs a warning and stops, leaving that slot and all later
                // slots null.
                for (int i = 0; i < skinnedObjectRenderer.bones.Length; i++)
                {
                    GameObject sourceBoneGo = skinnedObjectRenderer.bones[i].gameObject;
                    if (!bonesByName.TryGetValue(sourceBoneGo.name, out newBones[i]))
                    {
                        WSDebug.LogWarning("Unable to map bone \"" + sourceBoneGo.name + "\" to target skeleton.");
                        break;
                    }
                }
                
                skinnedObjectRenderer.bones = newBones;
                // The root bone is also taken from the body, so the extra mesh's bounds follow the
                // body skeleton.
                skinnedObjectRenderer.rootBone = bodyMesh.rootBone;
            }
        }
    }
}
