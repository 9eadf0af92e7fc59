/*
 * Keeps one UIManager across scene loads as instance; when another already exists, the one that is
 * awakening destroys its own GameObject.
 */
using UnityEngine;

namespace Dallalor.UICore
{
    public class UIManager : MonoBehaviour
    {
        public static UIManager instance;

        GameObject currentlyHighlighted;

        private void Awake()
        {
            if(FindObjectsOfType<UIManager>().Length > 1)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        public void ButtonClick(GameObject sender)
        {
            
        }
    }
}
