/*
 * Drives a butterfly's flight as a state machine in Update, which runs only after enableBehaviour
 * is set. Awake clears that flag and InitAsPlaced sets it. Spawning picks a NavMesh target and
 * RotateToNewLocation turns toward it. Flying and Gliding then alternate on random timers while
 * stamina drains, and obstacles or arrival pick new targets. When stamina runs out during a glide,
 * InitiateLanding chooses a spot. GoToLand, Landing and Resting follow, with stamina refilling
 * while resting, and TakeOff returns to Flying. Every transition resets the shared timeInState
 * clock, which advances at the end of each enabled frame.
 */
using Dallalor.Core;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;

namespace Dallalor.World
{
	public class InsectButterfly : Insect
	{
		enum State
		{
			Spawning,
			Spiralling,
			Flying,
			Gliding,
			Resting,
			TakeOff,
			GoToLand,
			Landing,
			RotateToNewLocation
		}

		/// <summary>
		/// Defaults to Spawning, the first enum value, so the first enabled frame runs the spawn
		/// step.
		/// </summary>
		State state;

		float stateDuration = 1f;
		float timeInState;

		[SerializeField] float newLocationMaxDistance = 6;

		[SerializeField] float moveSpeed = 0.5f;

		[SerializeField] float butterflyMinScale = 0.4f;


		Vector3 targetLocation;
		Vector3 previousTargetLocation;

		Vector3 landLocation = new Vector3(20, 0, 0);

		[FormerlySerializedAs("meshTransform")][SerializeField] Transform meshTransformGroup;

		/// <summary>
		/// Kept between 0 and 1, changing by 1/staminaDrainSeconds per second. With
		/// staminaDrainSeconds at 10, a full bar empties after 10 seconds of flight and refills
		/// after 10 seconds of rest.
		/// </summary>
		float stamina = 1f;
		[SerializeField] float staminaDrainSeconds;

		/// <summary>
		/// Filled from the scene on the first landing and reused afterwards.
		/// </summary>
		List<InsectLandLocator> landLocations = null;

		[SerializeField] Vector2 flappingTimeRange;
		[SerializeField] Vector2 glidingTimeRange;
		[SerializeField] Vector2 verticalOffsetRange;

		/// <summary>
		/// Lifts meshTransformGroup above the transform in flight. Landing lowers it and TakeOff
		/// raises it back.
		/// </summary>
		float verticalOffset;

		[HideInInspector] public float allButterfliesMaxSize = 0;
		/// <summary>
		/// Hides the base property. The sizeRangeMM.y terms cancel, so the result is size /
		/// allButterfliesMaxSize. For example, a size of 0.8 with a maximum of 1.6 gives 0.5.
		/// </summary>
		public new float meshScale
		{
			get
			{
				return (size / sizeRangeMM.y) * (sizeRangeMM.y / allButterfliesMaxSize);
			}
		}

		float animSpeed = 0;

		Vector3 meshStartScale;

		private void Awake()
		{
			verticalOffset = Random.Range(verticalOffsetRange.x, verticalOffsetRange.y);
			meshTransformGroup.localPosition = new Vector3(0, verticalOffset, 0);

			enableBehaviour = false;
		}

		[HideInInspector] public bool enableBehaviour = false;

		public override void SetScale()
		{
			// The base call writes Insect.meshScale into scaleObject, because the base code does
			// not see this hiding property.
			base.SetScale();

			if (!enableBehaviour) return;

			// Falls back to this species' own maximum so that meshScale never divides by zero.
			if (allButterfliesMaxSize <= 0)
				allButterfliesMaxSize = sizeRangeMM.y;

			// With a range of (0.5, 1), a size of 0.8 and allButterfliesMaxSize of 2, the base
			// scale is 0.8 and meshScale is 0.4. Their product of 0.32 is then raised to
			// butterflyMinScale, 0.4.
			meshStartScale = scaleObject.localScale;

			scaleObject.localScale = new Vector3(Mathf.Max(butterflyMinScale, meshScale * meshStartScale.x),
													Mathf.Max(butterflyMinScale, meshScale * meshStartScale.y),
													Mathf.Max(butterflyMinScale, meshScale * meshStartScale.z));
		}

		void Update()
		{
			if (!enableBehaviour) return;

			switch (state)
			{
				case State.Spawning:
					stamina = 1f;
					animator.SetFloat("flap_speed", 1.0f);
					// Runs once. The butterfly either heads to a target or destroys itself if no
					// NavMesh point is found nearby.
					if (GetNewLocation(newLocationMaxDistance, out var newLoc))
					{
						targetLocation = newLoc;
						state = State.RotateToNewLocation;
						stateDuration = 2.0f;
						timeInState = 0;
					}
					else // something seems wrong, destroy self
					{
						WSDebug.LogWarning("Couldn't find a target location on spawn, destroying");
						Destroy(gameObject);
					}
					break;
				case State.Spiralling:
					stamina -= Time.deltaTime * (1f / staminaDrainSeconds);
					stamina = Mathf.Clamp01(stamina);
					break;
				case State.Flying:
					stamina -= Time.deltaTime * (1f / staminaDrainSeconds);
					stamina = Mathf.Clamp01(stamina);
					// When the flapping time ends, it switches to gliding for a random duration.
					if (timeInState >= stateDuration)
					{
						stateDuration = Random.Range(glidingTimeRange.x, glidingTimeRange.y);
						timeInState = 0;
						state = State.Gliding;
						animator.SetBool("gliding", true);
					}

					transform.position += transform.forward * moveSpeed * Time.deltaTime;
					animSpeed = Dallalor.Core.DataObjects.FloatExtensions.Remap(Mathf.Sin(Time.time * 0.5f), -1.0f, 1.5f, 1.0f, 2.0f);
					animator.SetFloat("flap_speed", animSpeed);

					// An obstacle takes priority, so arrival is checked only when the path ahead
					// is clear.
					if (!CheckForCollision())
						CheckForArrival();
					break;
				case State.GoToLand:
					// Closes to within 0.1 units before lowering the mesh.
					if (Vector3.Distance(transform.position, landLocation) > 0.1f)
					{
						Vector3 dirToLandLocation = landLocation - transform.position;
						// For the first two seconds the rotation blends with a growing factor.
						// After that the butterfly looks straight at the landing point.
						if (timeInState < 2.0f)
						{
							transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(dirToLandLocation), timeInState / 2.0f);
							transform.position += transform.forward * moveSpeed * Time.deltaTime;
						}
						else
						{
							transform.LookAt(landLocation);
							transform.position += transform.forward * moveSpeed * Time.deltaTime;
						}
					}
					else
					{
						state = State.Landing;
						timeInState = 0.0f;
					}
					break;
				case State.Landing:
					{
						Vector3 newMeshPos = meshTransformGroup.position;
						Vector3 transformPos = transform.position + new Vector3(0, verticalOffset, 0);
						// Only the mesh moves: its world height blends from flying height to the
						// landing height over 2 seconds. At 1 second it is halfway.
						newMeshPos.y = Mathf.Lerp(transformPos.y, landLocation.y, Mathf.Clamp01(timeInState / 2.0f));
						meshTransformGroup.position = newMeshPos;
						animator.SetFloat("flap_speed", 2.0f);
						if (timeInState >= 2.0f)
						{
							// Levels out pitch and roll but keeps the heading.
							transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
							animator.SetBool("resting", true);
							state = State.Resting;
							timeInState = 0.0f;
						}
						break;
					}
				case State.Gliding:
					{
						stamina -= Time.deltaTime * (1f / staminaDrainSeconds);
						stamina = Mathf.Clamp01(stamina);
						animator.SetFloat("flap_speed", 1.0f);
						// An exact comparison works because Clamp01 pins stamina at 0.
						if (stamina == 0.0f)
						{
							animator.SetBool("gliding", false);
							InitiateLanding();
						}
						else
						{
							transform.position += transform.forward * moveSpeed * Time.deltaTime;
							// Checks an obstacle first, then arrival, and only then whether the
							// glide timer has run out.
							if (!CheckForCollision())
							{
								if (!CheckForArrival())
								{
									if (timeInState >= stateDuration)
									{
										animator.SetBool("gliding", false);
										state = State.Flying;
										stateDuration = Random.Range(flappingTimeRange.x, flappingTimeRange.y);
										timeInState = 0;
									}
								}
							}
						}
						break;
					}
				case State.Resting:
					// Cleared every frame while resting, and the mesh offset returns to zero.
					// TakeOff starts once stamina reaches 1.
					landLocation = Vector3.zero;
					meshTransformGroup.localPosition = Vector3.zero;
					stamina += Time.deltaTime * (1f / staminaDrainSeconds);
					stamina = Mathf.Clamp01(stamina);
					if (stamina == 1.0f)
					{
						state = State.TakeOff;
						timeInState = 0.0f;
					}
					break;
				case State.TakeOff:
					{
						animator.SetBool("resting", false);
						animator.SetFloat("flap_speed", 3.0f);
						Vector3 newMeshPos = Vector3.zero;
						// The mesh rises from 0 to verticalOffset over 2 seconds. Lerp clamps the
						// factor, so it stops at verticalOffset.
						newMeshPos.y = Mathf.Lerp(0, verticalOffset, timeInState / 2.0f);
						meshTransformGroup.localPosition = newMeshPos;
						transform.position += transform.forward * moveSpeed * Time.deltaTime;
						if (timeInState >= 2.0f)
						{
							state = State.Flying;
							timeInState = 0.0f;
							stateDuration = Random.Range(flappingTimeRange.x, flappingTimeRange.y);
						}
						break;
					}
				case State.RotateToNewLocation:
					{
						Vector3 dir = (targetLocation - transform.position);
						// Blends toward the new rotation over 2 seconds while still moving
						// forward. It then snaps to face the target and starts flapping.
						transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(0, dir.y, 0), timeInState / 2.0f);
						transform.position += transform.forward * moveSpeed * Time.deltaTime;
						if (timeInState >= 2.0f)
						{
							transform.forward = targetLocation - transform.position;
							state = State.Flying;
							timeInState = 0.0f;
							stateDuration = Random.Range(flappingTimeRange.x, flappingTimeRange.y);
						}
						break;
					}
			}

			timeInState += Time.deltaTime;
		}

		/// <summary>
		/// Tries up to 30 random points within distance on the horizontal plane around the
		/// butterfly, snapping each to the NavMesh within 3 units. The first hit wins. If every try
		/// fails, it outputs Vector3.zero and returns false.
		/// </summary>
		bool GetNewLocation(float distance, out Vector3 outVector)
		{
			Vector2 randomCirclePos = Random.insideUnitCircle * distance;
			Vector3 newLocation = transform.position + new Vector3(randomCirclePos.x, 0.0f, randomCirclePos.y);

			bool foundNewLocation = false;
			int totalAttempts = 30;
			int currentAttempts = 0;
			while (!foundNewLocation && currentAttempts < totalAttempts)
			{

				if (NavMesh.SamplePosition(newLocation, out NavMeshHit hit, 3.0f, NavMesh.AllAreas))
				{
					newLocation = hit.position;
					foundNewLocation = true;
					break;
				}

				currentAttempts++;
				randomCirclePos = Random.insideUnitCircle * distance;
				newLocation = transform.position + new Vector3(randomCirclePos.x, 0.0f, randomCirclePos.y);
			}

			if (!foundNewLocation)
			{
				outVector = Vector3.zero;
				return false;
			}

			outVector = newLocation;
			return true;
		}

		bool CheckForArrival()
		{
			bool arrivedAtLocation = false;
			// Within 0.2 units it picks a new target, or aims at the world origin if none is
			// found. Either way it returns true, so callers skip their later checks.
			if (Vector3.Distance(transform.position, targetLocation) <= 0.2f)
			{
				if (GetNewLocation(newLocationMaxDistance, out var newLoc))
				{
					targetLocation = newLoc;
					state = State.RotateToNewLocation;
					stateDuration = 2.0f;
					timeInState = 0;
				}
				else
				{
					WSDebug.LogWarning($"Failed to find new location after arriving at current, heading to origin", gameObject);
					targetLocation = Vector3.zero;
				}

				arrivedAtLocation = true;
			}

			return arrivedAtLocation;
		}

		bool CheckForCollision()
		{
			bool collision = false;
			// A 1-unit ray from the mesh along the heading, tested against four named layers. On a
			// hit, the target becomes a point 3 units behind and the butterfly turns around.
			if (Physics.Raycast(meshTransformGroup.position, transform.forward, 1f, LayerMask.GetMask(new[] { "Hittable", "Character", "Player", "Default" })))
			{
				targetLocation = transform.position + -transform.forward * 3;
				timeInState = 0;
				state = State.RotateToNewLocation;
				collision = true;
			}

			return collision;
		}

		void InitiateLanding()
		{
			if (landLocations == null)
				landLocations = FindObjectsOfType<InsectLandLocator>().ToList();

			if (landLocations.Any())
			{
				// Skips locators destroyed since caching and keeps those within 4 units.
				var validLocations = landLocations.Where(location => location != null && Vector3.Distance(location.transform.position, transform.position) <= 4);
				if (validLocations.Any())
				{
					var locationsList = validLocations.ToList();
					// The integer Random.Range excludes its upper bound, so the index stays within
					// the list.
					InsectLandLocator loc = locationsList[Random.Range(0, validLocations.Count())];
					landLocation = loc.transform.position;
				}
				else FindRandomLandSpot();
			}
			else FindRandomLandSpot();

			timeInState = 0;
			state = State.GoToLand;

			void FindRandomLandSpot()
			{
				// Without locators, it uses a NavMesh point within 2 units, or else lands in
				// place.
				if (GetNewLocation(2.0f, out var newLoc))
					landLocation = newLoc;
				else
					landLocation = transform.position;
			}
		}

		public override void ShowCollected()
		{
			meshTransformGroup.localPosition = Vector3.zero;

			base.ShowCollected();
		}

		void OnTriggerEnter(Collider other)
		{
			// Any trigger contact while resting tops up stamina, so the next frame begins TakeOff.
			if (state == State.Resting)
				stamina = 1.0f;
		}

		public override void InitAsPlaced()
		{
			// Half the scale that SetScale stored, but never below butterflyMinScale. If
			// meshStartScale was never stored, it is zero and every axis becomes
			// butterflyMinScale.
			scaleObject.localScale = new Vector3(Mathf.Max(butterflyMinScale, 0.5f * meshStartScale.x),
													Mathf.Max(butterflyMinScale, 0.5f * meshStartScale.y),
													Mathf.Max(butterflyMinScale, 0.5f * meshStartScale.z));
			placedInsect = true;
			// The integer overload gives a yaw from 0 to 359 degrees.
			transform.eulerAngles = new Vector3(0, Random.Range(0, 360), 0);
			enableBehaviour = true;
		}
	}
}
