/*
 * Runs a train object: every frame it turns the wheel transforms by wheelSpeed, and Brake or
 * Accelerate ramps that speed between zero and its inspector value. Boarding parents the player
 * avatar to the carriage and hides it, and half a second later calls Depart. Depart turns off the
 * child trigger colliders, sets the animator's depart flag, and ten seconds later asks the
 * LevelManager to load the department store location. Brake and Accelerate share one coroutine
 * handle, so only one speed ramp runs at a time.
 */
using Dallalor.Core;
using Dallalor.Player;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class TrainController : MonoBehaviour
    {
        [SerializeField] private Animator doorsAnimator;
        private Animator animator;
        [SerializeField] private List<Transform> wheels;
        [SerializeField] private float wheelSpeed = 5f;
        /// <summary>
        /// Holds the inspector value of wheelSpeed, copied in Awake; ramps lerp between zero and
        /// this value.
        /// </summary>
        private float wheelMaxSpeed = 5f;
        private Coroutine speedChange;
        /// <summary>
        /// Filled with every BoxCollider on this object and its children, not only the door
        /// triggers.
        /// </summary>
        private BoxCollider[] doorTriggers;
        [SerializeField] private GameLocationData departmentStoreLocation;
        [SerializeField] private Transform trainCarriage;
        private Coroutine waitRoutine;

        private void Awake()
        {
            animator = GetComponent<Animator>();
            wheelMaxSpeed = wheelSpeed;
            doorTriggers = GetComponentsInChildren<BoxCollider>();

            foreach (BoxCollider collider in doorTriggers)
                collider.enabled = false;
        }

        private void Update()
        {
            foreach (Transform wheel in wheels)
                wheel.Rotate(new Vector3(1, 0, 0), wheelSpeed);
        }

        public void OpenDoors()
        {
            doorsAnimator.Play("Doors_Open");
        }

        public void CloseDoors()
        {
            doorsAnimator.Play("Doors_Close");
        }

        public void Done()
        {
            Destroy(gameObject);
        }

        public void Arrived()
        {
            foreach (BoxCollider collider in doorTriggers)
                collider.enabled = true;
        }

        public void Depart()
        {
            foreach (BoxCollider collider in doorTriggers)
                collider.enabled = false;

            animator.SetBool("depart", true);
            StartCoroutine(LoadDepartmentStore());
        }

        public void Brake(float duration)
        {
            // Stopping the running ramp first keeps two coroutines from writing wheelSpeed at the
            // same time.
            if (speedChange != null)
                StopCoroutine(speedChange);

            speedChange = StartCoroutine(ChangeWheels(false, duration));
        }

        public void Accelerate(float duration)
        {
            if (speedChange != null)
                StopCoroutine(speedChange);

            speedChange = StartCoroutine(ChangeWheels(true, duration));
        }

        private IEnumerator ChangeWheels(bool increase, float duration)
        {
            float t = 0;
            // t / duration can pass 1 on the last pass, but Mathf.Lerp clamps it. For example,
            // with duration 2 and deltaTime 0.5, t goes 0.5, 1.0, 1.5, 2.0, 2.5, so five frames
            // are applied.
            while (t <= duration)
            {
                t += Time.deltaTime;
                if (increase)
                    wheelSpeed = Mathf.Lerp(0, wheelMaxSpeed, t / duration);
                else
                    wheelSpeed = Mathf.Lerp(wheelMaxSpeed, 0, t / duration);

                yield return new WaitForEndOfFrame();
            }

            // Snaps to the exact end value and clears the handle, so a later Brake or Accelerate
            // does not stop a finished coroutine.
            wheelSpeed = increase ? wheelMaxSpeed : 0;
            speedChange = null;
        }

        private IEnumerator HideAvatar()
        {
            Avatar.player0.gameObject.SetActive(false);
            Avatar.player0.hud.HideInteractHighlight();
            // The avatar is already hidden here, so the short wait happens before the train starts
            // to depart.
            yield return new WaitForSeconds(0.5f);
            Depart();
        }

        private IEnumerator LoadDepartmentStore()
        {
            yield return new WaitForSeconds(10);
            // The LevelManager is looked up only when the ten seconds have passed.
            FindObjectOfType<LevelManager>().GoToLocation(departmentStoreLocation);
        }

        public void BoardTrain()
        {
            // With worldPositionStays set to true, the avatar keeps its world placement while it
            // becomes a child of the carriage.
            Avatar.player0.transform.SetParent(trainCarriage, true);
            StartCoroutine(HideAvatar());
        }
    }
}
