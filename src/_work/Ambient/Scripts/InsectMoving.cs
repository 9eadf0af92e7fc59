/*
 * Wanders an insect only while a camera renders it, since OnBecameVisible and OnBecameInvisible
 * toggle updating. It alternates moving and pausing on randomised timers, choosing a random
 * heading at each restart. Contact with a Player or Character trigger makes it flee directly away
 * at boosted speed for 2 seconds. An obstacle ahead turns it 180 degrees, and a downward ray tilts
 * it to stay within a height band. Ground insects are snapped onto the NavMesh. LateUpdate holds
 * the shadow projector at a fixed angle and counter-rotates the mesh's pitch.
 */
using Dallalor.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.World
{
  public class InsectMoving : Insect
  {
    [Header("Movement")]
    [SerializeField] float maxHeight = 1.5f;
    [SerializeField] float minHeight;
    [SerializeField] float bobAmount;
    [SerializeField] float bobFrequency;

    [SerializeField] float moveSpeed = 1.0f;
    [SerializeField] float fleeSpeedMultiplier = 4;
    [SerializeField] float pauseTime = 1.0f;
    [SerializeField] float moveTime = 1.0f;
    [SerializeField] float maxAngle = 90;

    /// <summary>
    /// Starts large, so the first updating frame ends the move timer and the insect begins by
    /// pausing.
    /// </summary>
    float timeInState = 9999;

    [SerializeField] bool lockPitch;

    public bool updating = false;
    bool paused = false;
    bool fleeing = false;

    [SerializeField] float animSpeed = 1.0f;
    [SerializeField] int movementBlendShape;
    [SerializeField] bool animateWhenPaused;

    Vector3 shadowAngles = new Vector3(90, 0, 0);

    void Update()
    {
      if (!updating) return;

      timeInState += Time.deltaTime;

      // Adds a sine-shaped vertical velocity each frame, so the height drifts up and down.
      transform.position += new Vector3(0, bobAmount * Mathf.Sin(Time.time * bobFrequency) * Time.deltaTime, 0);

      if (fleeing)
      {
        if (skinnedMeshRenderer)
          skinnedMeshRenderer.SetBlendShapeWeight(movementBlendShape, (Mathf.Sin(Time.timeSinceLevelLoad * animSpeed) + 1) / 2 * 100);

        // After 2 seconds of fleeing it takes a new heading and skips the rest of this frame.
        if (timeInState > 2)
        {
          fleeing = false;
          GetNewHeading();
          timeInState = 0;
          return;
        }
        else
        {
          transform.position += transform.forward.normalized * moveSpeed * Time.deltaTime * fleeSpeedMultiplier;
        }
      }

      if (!paused || (paused && animateWhenPaused))
      {
        if (skinnedMeshRenderer)
          skinnedMeshRenderer.SetBlendShapeWeight(movementBlendShape, (Mathf.Sin(Time.timeSinceLevelLoad * animSpeed) + 1) / 2 * 100);
      }

      if (paused && !fleeing)
      {
        // The random factor is redrawn every frame, so a pause always ends by 1.5 × pauseTime.
        if (timeInState > pauseTime * Random.Range(1f, 1.5f))
        {
          paused = false;
          timeInState = 0;
          GetNewHeading();
        }
        return;
      }
      else if (!fleeing)
      {
        if (timeInState > moveTime * Random.Range(1f, 1.5f))
        {
          paused = true;
          timeInState = 0;
          return;
        }
      }

      // A 0.5-unit probe ahead against the inverted mask that Globals returns for "Hittable". A
      // hit reverses the heading instead of moving.
      if (Physics.Raycast(transform.position, transform.forward.normalized, out var hitInfo, 0.5f, ~(Globals.GetLayerMaskInt("Hittable", true))))
      {
        transform.Rotate(0, 180, 0, Space.World);
      }
      else
      {
        transform.position += transform.forward.normalized * moveSpeed * Time.deltaTime;
      }

      // Raycast down to set height
      if (!lockPitch)
      {
        // If ground or water lies closer than minHeight, the insect pitches to -10 degrees, nose
        // up. If there is none within maxHeight, it pitches to +10, nose down.
        if (Physics.Raycast(transform.position, -Vector3.up, out hitInfo, maxHeight, LayerMask.GetMask(new[] { "Ground", "Water" })))
        {
          if (Mathf.Abs(transform.position.y - hitInfo.point.y) < minHeight)
          {
            // if was hitting the bg wall, rotate downwards
            transform.localEulerAngles = new Vector3(-10, transform.localEulerAngles.y, 0);
          }
        }
        else
        {
          transform.localEulerAngles = new Vector3(10, transform.localEulerAngles.y, 0);
        }
      }

      // Snaps to the nearest NavMesh point within 1 unit.
      if (spawnSurface == SpawnSurface.Ground && NavMesh.SamplePosition(transform.position, out var navHit, 1.0f, NavMesh.AllAreas))
        transform.position = navHit.position;
    }

    private void LateUpdate()
    {
      if (shadowProjector)
        shadowProjector.eulerAngles = shadowAngles;

      // Negating the parent's pitch on the mesh keeps the model visually level while the transform
      // tilts.
      if (skinnedMeshRenderer)
        skinnedMeshRenderer.transform.localEulerAngles = new Vector3(-transform.localEulerAngles.x, skinnedMeshRenderer.transform.localEulerAngles.y, skinnedMeshRenderer.transform.localEulerAngles.z);
    }

    void GetNewHeading()
    {
      // Adds a yaw, and unless lockPitch is set a pitch, each drawn within ±maxAngle.
      float newHeading = Random.Range(-maxAngle, maxAngle);
      float pitch = lockPitch ? 0 : Random.Range(-maxAngle, maxAngle);
      transform.localEulerAngles = transform.localEulerAngles + new Vector3(pitch, newHeading, 0);
    }

    void OnBecameVisible()
    {
      updating = true;
    }

    void OnBecameInvisible()
    {
      updating = false;
    }

    private void OnTriggerEnter(Collider col)
    {
      if (col.gameObject.layer == LayerMask.NameToLayer("Player") || col.gameObject.layer == LayerMask.NameToLayer("Character"))
      {
        fleeing = true;
        timeInState = 0;
        // Faces the intruder, turns 180 degrees and zeroes the pitch, so the insect flees
        // horizontally away.
        transform.LookAt(col.gameObject.transform.position);
        transform.Rotate(0, 180, 0, Space.Self);
        transform.localEulerAngles = new Vector3(0, transform.localEulerAngles.y, transform.localEulerAngles.z);
      }
    }
  }
}
