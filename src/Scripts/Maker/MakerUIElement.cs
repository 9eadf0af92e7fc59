/*
 * Reports pointer hover on its GameObject to the Maker. If none is assigned, it finds the scene's
 * Maker in Awake and again lazily in Hover.
 */
using UnityEngine;
using Dallalor.UI;
using UnityEngine.EventSystems;

namespace Dallalor.Maker
{
    public class MakerUIElement : MonoBehaviour
    {
        [SerializeField] private Maker maker;

        private void Awake()
        {
            if (maker == null)
            {
                maker = FindObjectOfType<Maker>();
            }
        }
        
        public void Hover(bool over)
        {
            if (maker == null)
            {
                maker = FindObjectOfType<Maker>();
            }
            maker.HoverUI(over, gameObject);
        }
    }
}
