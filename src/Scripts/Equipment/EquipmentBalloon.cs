/*
 * Keeps a detached balloon floating above the attach point, drifting sideways with the current
 * weather's wind, and redraws a four-vertex string mesh between this object and the balloon every
 * frame. Equip unparents the balloon and grows it in, UnEquip hides it, and OnDestroy removes it
 * because it no longer sits under this object. LateUpdate does nothing until the base class has
 * set attachedTransform.
 */
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.World;
using System.Collections;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Equipment
{
    public class EquipmentBalloon : EquipmentBase
    {
        [Header("Balloon")]
        [SerializeField] private Transform balloon;
        [SerializeField] private AnimationCurve windVariation;
        [SerializeField] private float stringLength = 2f;
        [SerializeField] private float moveSpeed = 1f;
        [SerializeField] private float windAffectDistance = 0.5f;
        private float windVariationTime;

        [SerializeField] private MeshFilter lineRender;
        private Mesh lineMesh;

        private Weather weather;

        private void Awake() 
        {
            weather = FindObjectOfType<Weather>();
            lineMesh = lineRender.mesh;
            // Starts at zero scale so the balloon stays invisible until Equip's Grow coroutine
            // scales it up.
            balloon.localScale = Vector3.zero;
        }

        private void LateUpdate()
        {
            if (attachedTransform == null)
                return;

            Vector3 dest = attachedTransform.position + new Vector3(0, stringLength, 0);

            if (weather)
            {
                float windFactor = weather.currentWeather.wind * windVariation.Evaluate(windVariationTime);
                float windTarget = windFactor * windAffectDistance;
                // windTarget / windFactor cancels back to windAffectDistance. Whenever there is
                // wind, the drop is windAffectDistance squared times 0.1: for example, 0.5 gives
                // 0.025. With zero wind there is no drop.
                float windTargetHeight = windFactor != 0f ? windTarget / windFactor
                            * windAffectDistance * 0.1f : 0f;

                dest += new Vector3(windTarget, -windTargetHeight, 0);
            }

            Vector3 newPos = Vector3.Lerp(balloon.position, dest, moveSpeed * Time.deltaTime);

            balloon.position = newPos;

            // Needs at least four vertices. Vertices 0 and 1 sit at this object and 2 and 3 at the
            // balloon, and each pair is 0.02 apart in x to give the string its width.
            Vector3[] verts = lineMesh.vertices;
            Vector3 pos = transform.position - lineRender.transform.position;
            verts[0].x = pos.x;
            verts[0].y = pos.y;
            verts[0].z = pos.z;

            verts[1].x = verts[0].x + 0.02f;
            verts[1].y = verts[0].y;
            verts[1].z = verts[0].z;

            pos = balloon.position - lineRender.transform.position;
            verts[2].x = pos.x;
            verts[2].y = pos.y;
            verts[2].z = pos.z;

            verts[3].x = verts[2].x + 0.02f;
            verts[3].y = verts[2].y;
            verts[3].z = verts[2].z;

            lineMesh.vertices = verts;
            lineRender.mesh = lineMesh;

            // The offsets are world-space differences, so the renderer's rotation is reset to
            // identity to keep them aligned with the world axes.
            lineRender.transform.rotation = Quaternion.identity;

            balloon.LookAt(attachedTransform.position, Vector3.up);
            float wind = weather ? weather.currentWeather.wind : 1;
            
            windVariationTime += Time.deltaTime * wind;

            if (windVariationTime > 1)
            {
                windVariationTime = 0;
            }
        }

        public override void Equip(GameObject owner)
        {
            base.Equip(owner);

            balloon.gameObject.SetActive(true);

            // Detached so the balloon moves in world space instead of inheriting the holder's
            // motion.
            balloon.SetParent(null);
            balloon.rotation = Quaternion.identity;
            balloon.transform.position = transform.position;

            owner.GetComponent<Avatar>().StartCoroutine(Grow());
        }
        
        private IEnumerator Grow()
        {
            // Scales from 0.2 up toward 1 over roughly 0.8 seconds, then snaps to exactly 1.
            for(float t = 0.2f; t < 1; t += Time.deltaTime)
            {
                balloon.localScale = new Vector3(t, t, t);
                yield return new WaitForEndOfFrame();
            }

            balloon.localScale = new Vector3(1, 1, 1);
        }

        public override void UnEquip()
        {
            base.UnEquip();

            balloon.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (balloon && balloon.gameObject)
                Destroy(balloon.gameObject);
        }
    }
}
