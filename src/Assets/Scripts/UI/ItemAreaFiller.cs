/*
 * Lays out a given number of prefab instances in a fixed-column grid under a container, replacing
 * any previous batch, and passes each new instance with its index to the overridable Created hook.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.UICore
{
    public class ItemAreaFiller : MonoBehaviour
    {
        [SerializeField] protected Vector2 uiSize = new Vector2(116, 40);
        [SerializeField] protected Vector2 padding = new Vector2(30, 10);
        [SerializeField] private GameObject uiPrefab;
        [SerializeField] private Transform container;
        public int columns = 2;

        List<GameObject> contents = new List<GameObject>();

        public void Fill(int numberToFill)
        {
            Clear();
            int items = 0;
            int row = 0;
            // columns must be at least 1; with zero, the inner loop places nothing and this loop
            // never ends.
            while (items < numberToFill)
            {
                for (int column = 0; column < columns; column++)
                {
                    if (items == numberToFill) break;

                    GameObject newObject = Instantiate(uiPrefab, Vector3.zero, Quaternion.identity);
                    newObject.transform.SetParent(container, false);
                    // Each cell steps by size plus padding: with the defaults, index 3 in two
                    // columns lands at column 1, row 1, which is (146, -50).
                    newObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(column * uiSize.x + (column * padding.x), (row * -uiSize.y) + (row * -padding.y));
                    contents.Add(newObject);
                    Created(newObject, items);

                    items++;
                }

                row++;
            }
        }

        public void Clear()
        {
            foreach (GameObject item in contents)
            {
                Destroy(item);
            }

            contents.Clear();
        }

        protected virtual void Created(GameObject newObject, int index)
        {

        }
    }
}
