/*
 * Fades a set of mesh renderers to half opacity and back by writing the _Alpha float on every
 * material. Start merges the serialized renderers with the roof and wall renderers of a House
 * found on this object or a parent. Hide and UnHide therefore need Start to have run first.
 */
using Dallalor.World;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Core
{
    public class HideOnObstruction : MonoBehaviour
    {
        [SerializeField]
        private List<MeshRenderer> renderers;
        
        private List<MeshRenderer> _renderers;
        private House _house;


        #region Lifecycle Functions
        private void Start()
        {
            _renderers = new List<MeshRenderer>();
            _renderers.AddRange(renderers);

            _house = GetComponent<House>();
            if (!_house)
            {
                _house = GetComponentInParent<House>();
            }
            if (_house)
            {
                _renderers.AddRange(_house.roofRenderers);
                _renderers.AddRange(_house.wallRenderers);
            }
        }
        #endregion


        #region Other Functions
        public void Hide()
        {
            foreach (var r in _renderers)
            {
                if (!r)
                {
                    WSDebug.LogWarning("Null renderer on object: ", this.gameObject);
                    continue;
                }
                // Renderer.materials gives this renderer its own material instances, so other
                // objects that share the material are not faded.
                foreach (var m in r.materials)
                {
                    m.SetFloat("_Alpha", 0.5f);
                }
            }
        }

        public void UnHide()
        {
            foreach (var r in _renderers)
            {
                if (r)
                {
                    foreach (var m in r.materials)
                    {
                        m.SetFloat("_Alpha", 1); //Default is fully visible
                    }
                }
            }
        }

        #endregion

    }
}
