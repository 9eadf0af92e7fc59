/*
 * A live bomb that starts its countdown as soon as it exists, while Spawn arcs it from the thrower
 * to its landing point. During the countdown the emission colour pulses between black and
 * flashColor at a rising rate. When the countdown runs out, Detonate shakes the game camera,
 * spawns effects and calls Explode on each ExplodableObject within radius, then destroys the bomb.
 */
using System.Collections;
using System.Linq;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Equipment
{
    public class EquipmentBombProjectile : MonoBehaviour
    {
        [SerializeField] private AnimationCurve fallCurve;
        [SerializeField] private float radius = 6;
        [SerializeField] private float timer = 5;
        [SerializeField] private float fallTime = 1f;
        
        [SerializeField] private MeshRenderer _renderer;
        [SerializeField] private GameObject explosionFX;
        [SerializeField] private float flashSpeed;
        [ColorUsage(false, true)]
        [SerializeField] private Color flashColor;
        [SerializeField] private GameObject lightOb;

        private void Start()
        {
            StartCoroutine(Countdown());
        }

        public void Spawn(Vector3 avatarPosition, Vector3 placementPosition)
        {
            transform.position = avatarPosition + new Vector3(0, fallCurve.Evaluate(0), 0);
            StartCoroutine(BlendPosition(avatarPosition, placementPosition));
        }

        private IEnumerator BlendPosition(Vector3 startPos, Vector3 endPos)
        {
            float t = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < fallTime)
            {
                float val = t / fallTime;
                // x and z move linearly while the height follows fallCurve above the start, never
                // dropping below the landing height. The position is then snapped to endPos.
                transform.position = new Vector3(
                    Mathf.Lerp(startPos.x, endPos.x, val), 
                    Mathf.Max(startPos.y + fallCurve.Evaluate(val), endPos.y), 
                    Mathf.Lerp(startPos.z, endPos.z, val));

                t += Time.deltaTime;
                yield return wait;
            }

            transform.position = endPos;
        }

        private IEnumerator Countdown()
        {
            float t = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float flashMultiplier = 2;
            while (t < timer)
            {
                // Maps the cosine into the 0 to 1 range for the colour blend. Because
                // flashMultiplier grows by flashSpeed each second, the pulse quickens toward
                // detonation.
                float val = (Mathf.Cos(90 + t * flashMultiplier) + 1) / 2;
                _renderer.material.SetColor("_EmissionColor", Color.Lerp(Color.black, flashColor, val));

                flashMultiplier += Time.deltaTime * flashSpeed;
                t += Time.deltaTime;
                yield return wait;
            }
            
            Detonate();
        }

        private void Detonate()
        {
            FindObjectOfType<GameCameraBase>().Shake(0.4f);
            Destroy(Instantiate(explosionFX, transform.position, Quaternion.identity), 2f);

            // Detached so the flash light outlives this object, which is destroyed in the same
            // call.
            lightOb.transform.SetParent(null);
            lightOb.SetActive(true);
            Destroy(lightOb, 0.2f);
            
            Collider[] cols = Physics.OverlapSphere(transform.position, radius);

            if (!cols.Any())
            {
                Destroy(gameObject);
                return;
            }

            // An object with several matching colliders receives Explode once per collider.
            var explosibles = cols.Where(c => c.GetComponent<ExplodableObject>());
            
            if (!explosibles.Any())
            {
                Destroy(gameObject);
                return;
            }
            
            // Copied to a list first so Explode runs against a fixed set of colliders.
            foreach (Collider col in explosibles.ToList())
            {
                col.GetComponent<ExplodableObject>().Explode();
            }
            
            Destroy(gameObject);
        }
    }
}
