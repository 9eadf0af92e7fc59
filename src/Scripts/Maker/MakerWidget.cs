/*
 * A transform-gizmo handle tagged with its transform type and axis. While highlighted, every other
 * child of visualParent is hidden, and they are shown again otherwise; myMesh is never touched.
 */
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UI;
using UnityEngine.Serialization;

namespace Dallalor.Maker
{
    public class MakerWidget : MonoBehaviour
    {
        public TransformType type;
        public InteractAxis axis;

        private List<GameObject> siblings = null;

        [SerializeField] private GameObject visualParent; 
        [SerializeField] private GameObject myMesh;

        public void Highlight(bool visible)
        {
            // The sibling list is built once on the first call, so children added to visualParent
            // later are not included.
            if (siblings == null)
            {
                siblings = new List<GameObject>();
                foreach (Transform child in visualParent.transform)
                {
                    if (child.gameObject != myMesh)
                        siblings.Add(child.gameObject);
                }
            }
            
            foreach (GameObject go in siblings)
            {
                go.SetActive(!visible);
            }
        }
    }
}
