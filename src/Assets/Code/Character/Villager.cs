/*
 * Turns a VillagerData into a working villager and drives its behaviour in the world.
 * ConfigureFrom spawns the data's prefab under this object and hooks up the animator, face
 * animation, collider, body-size speeds and default clothing. Start then renames the object,
 * reapplies saved clothing and builds the reaction table, so it relies on ConfigureFrom having
 * already set animator and bodyMesh. StartInteraction cancels whatever the villager is doing,
 * starts dialog and runs BlendToFace to step in front of the player. The remaining methods cover
 * clothing materials, mood effects, villager-to-villager conversations, following, equipping props
 * and scaling the walk animation to the measured speed. A StateBehaviourController on the
 * animator's object is shared by several methods, which fetch it on first use.
 */
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Player;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Character
{
    public class Villager:MonoBehaviour
    {
        [SerializeField]
        private DialogManager dialogManager;
        /// <summary>
        /// Start overwrites this with the first LookAround found in the children, so an Inspector
        /// value only lasts until Start.
        /// </summary>
        [SerializeField]
        public LookAround lookAround;

        private GameCameraBase gameCamera;

        /// <summary>
        /// Assigned by ConfigureFrom; Start later reads its name, residency and saved clothing from
        /// it.
        /// </summary>
        public VillagerData villagerData;

        /// Body parameters
        [Header("Body")]
        [SerializeField]
        private float smallBodyNavSpeed = 0.8f;
        /// <summary>
        /// Each body size pairs a NavMeshAgent speed with a walk animation rate, and ConfigureFrom
        /// picks one pair by the variant's size; for example, Small gives agent speed 0.8 and
        /// animation rate 1.5.
        /// </summary>
        [SerializeField]
        private float smallBodyAnimSpeed = 1.5f;
        [SerializeField]
        private float mediumBodyNavSpeed = 1f;
        [SerializeField]
        private float mediumBodyAnimSpeed = 1f;
        [SerializeField]
        private float tallBodyNavSpeed = 1f;
        [SerializeField]
        private float tallBodyAnimSpeed = 1.25f;
        /// <summary>
        /// Base walk animation rate for the chosen body size, which FixedUpdate scales by how fast
        /// the villager actually moves.
        /// </summary>
        private float animSpeed;
        private float movementSpeed;
        /// <summary>
        /// Position at the previous FixedUpdate; the distance from it gives movementSpeed.
        /// </summary>
        private Vector3 lastPosition;

        private NavMeshAgent _navMeshAgent;

        private SkinnedMeshRenderer bodyMesh;
        /// <summary>
        /// Pattern guid per body area; Start fills both keys with empty strings so WearThis can
        /// always read both when saving.
        /// </summary>
        private Dictionary<PatternType, string> clothing;

        [HideInInspector]
        public Animator animator;

        /// <summary>
        /// Awake adds this villager's GameObject to this list.
        /// </summary>
        public ItemList interactablesList;
        [HideInInspector]
        public GameObject queuedInteract;
        [HideInInspector]
        public GameObject interactingWith;

        [SerializeField]
        private List<EmotionString> reactionStates;
        /// <summary>
        /// Built in Start from reactionStates; Dictionary.Add throws if two entries share the same
        /// emotion.
        /// </summary>
        private Dictionary<Emotion, string> reactionLookup;

        /// <summary>
        /// Fetched lazily from the animator's GameObject because the animator only exists after
        /// ConfigureFrom.
        /// </summary>
        private StateBehaviourController stateController;

        [SerializeField]
        private GameObject followerPrefab;
        [SerializeField]
        private GameObject conversationPrefab;
        [HideInInspector]
        public VillagerConversation currentConversation;
        [HideInInspector]
        public FaceAnimation faceAnim;
        [SerializeField]
        private float blendTime;

        /// <summary>
        /// Copied from the variant; when true, BlendToFace only rotates and leaves the position as
        /// it was.
        /// </summary>
        public bool dontBlendToConversation;
        /// <summary>
        /// When true, StartInteraction skips the dialog lookup; StartForcedDialog sets it so it can
        /// supply its own dialog.
        /// </summary>
        public bool noDialogOnInteract;
        [HideInInspector]
        public bool inCutscene;

        [Header("Mood")]
        public Emotion mood;
        /// <summary>
        /// Current mood effect instance; it is destroyed before a new one is made or when the mood
        /// is cleared.
        /// </summary>
        private GameObject moodFX;

        [Header("Quests")]
        [SerializeField]
        private GameObject questMarker;

        [Header("Equipment")]
        [SerializeField]
        private GameObject fishingRod;
        [SerializeField]
        private string fishingRodEquipLayer;
        [SerializeField]
        private GameObject bugNet;
        [SerializeField]
        private string bugNetEquipLayer;
        /// <summary>
        /// Holds "fishing_rod", "bug_net" or nothing; SetEquippedVisible picks the animator layer
        /// by this value.
        /// </summary>
        [HideInInspector]
        public string equipped;
        private GameObject equippedMesh;

        [HideInInspector]
        public bool conversationLocked;
        
        /// <summary>
        /// True whenever the Sitting animator layer has any weight, even a partial one.
        /// </summary>
        private bool sitting
        {
            get
            {
                return animator.GetLayerWeight(animator.GetLayerIndex("Sitting")) > 0;
            }
        }

        /// <summary>
        /// Caches components that ConfigureFrom and FixedUpdate need and hides the quest marker
        /// until SetQuestMarkerVisible turns it on.
        /// </summary>
        private void Awake()
        {
            interactablesList.Add(this.gameObject);
            faceAnim = GetComponent<FaceAnimation>();
            _navMeshAgent = GetComponent<NavMeshAgent>();
            questMarker.SetActive(false);
        }

        // Start is called before the first frame update
        void Start()
        {
            lookAround = GetComponentInChildren<LookAround>();
            gameCamera = FindObjectOfType<GameCameraBase>();

            name = villagerData.name;
            clothing = new Dictionary<PatternType, string>();
            clothing.Add(PatternType.UpperBody, "");
            clothing.Add(PatternType.LowerBody, "");
            // Permanent residents keep their prefab clothing; other villagers get their saved
            // patterns back, and each WearThis call also writes the clothing back through
            // villagerData.Wear.
            if (!villagerData.permanentResident)
            {
                List<string> customClothing = villagerData.status.saveData.customClothing;
                if (customClothing != null)
                {
                    foreach (string c in customClothing)
                    {
                        WearThis(c);
                    }
                }
            }

            reactionLookup = new Dictionary<Emotion, string>();
            foreach (EmotionString es in reactionStates)
            {
                reactionLookup.Add(es.emotion, es.value);
            }

            // Seeds the last position so the first FixedUpdate measures from the real spawn point
            // rather than the origin.
            lastPosition = transform.position;
        }

        public void ConfigureFrom(VillagerData data, bool overrideAIOff=false)
        {
            villagerData = data;
            GameObject inst = Instantiate(data.prefab);
            inst.transform.position = transform.position;
            inst.transform.rotation = transform.rotation;
            // The instance is placed at this villager's pose before parenting, and SetParent keeps
            // the world pose by default, so the model lines up with the root.
            inst.transform.SetParent(transform);

            VillagerVariant variant = inst.GetComponent<VillagerVariant>();
            variant.villager = this;

            animator = variant.GetComponentInChildren<Animator>();
            GetComponent<InteractableObject>().myAnimator = animator;
            variant.GetComponent<LookAround>().animator = animator;

            bodyMesh = variant.bodyMesh;

            dontBlendToConversation = variant.dontBlendToFaceDialog;

            // The caller's override wins; otherwise the variant decides whether the AI is off.
            if (overrideAIOff)
            {
                villagerData.aiOff = true;
            }
            else
            {
                villagerData.aiOff = variant.aiOff;
            }
            // Each face setting below replaces the FaceAnimation value only when the variant
            // supplies one, so missing variant fields keep the component's own values.
            if (!!variant.headMaterial)
            {
                faceAnim.headMaterial = variant.headMaterial;
            }
            if (!!variant.headMesh)
            {
                faceAnim.headMesh = variant.headMesh;
            }
            if (!!variant.emoteFXAttach)
            {
                faceAnim.emotionFXAttach = variant.emoteFXAttach;
            }
            if (!!variant.defaultEmotion)
            {
                faceAnim.defaultEmotion = variant.defaultEmotion;
            }
            if (variant.faces != null && variant.faces != null)
            {
                faceAnim.faces = variant.faces;
            }
            if (!!variant.mouthJoint)
            {
                faceAnim.mouthJoint = variant.mouthJoint;
                faceAnim.maxMouthRotation = variant.maxMouthRotation;
            }

            animator.GetComponent<AnimationEvents>().faceAnimation = faceAnim;

            // Runs after all the face fields are assigned so the setup sees the variant's head,
            // faces and mouth joint.
            faceAnim.SetupCharacter();
            // Default clothing is applied only when no saved list exists at all (null, not empty),
            // the opposite of the check in Start.
            if (! villagerData.permanentResident && villagerData.status.saveData.customClothing == null)
            {
                foreach (Pattern c in variant.defaultClothing)
                {
                    WearThis(c.guid);
                }
            }

            // A zero vector means the variant keeps the collider's existing size.
            if (variant.colliderScale != Vector3.zero)
            {
                GetComponent<BoxCollider>().size = variant.colliderScale;
            }

            switch (variant.bodySize)
            {
                case VillagerVariant.BodySize.Medium:
                    GetComponent<NavMeshAgent>().speed = mediumBodyNavSpeed;
                    animator.SetFloat("walk_anim_speed", mediumBodyAnimSpeed);
                    animSpeed = mediumBodyAnimSpeed;
                    break;
                case VillagerVariant.BodySize.Tall:
                    GetComponent<NavMeshAgent>().speed = tallBodyNavSpeed;
                    animator.SetFloat("walk_anim_speed", tallBodyAnimSpeed);
                    animSpeed = tallBodyAnimSpeed;
                    break;
                case VillagerVariant.BodySize.Small:
                    GetComponent<NavMeshAgent>().speed = smallBodyNavSpeed;
                    animator.SetFloat("walk_anim_speed", smallBodyAnimSpeed);
                    animSpeed = smallBodyAnimSpeed;
                    break;
            }

            // Only residents whose variant provides a resident material swap it in; shared
            // material is set, so no per-renderer copy is made.
            if (villagerData.resident && variant.residentBodyMaterial != null)
            {
                this.bodyMesh.sharedMaterial = variant.residentBodyMaterial;
            }
        }

        /// <summary>
        /// Order matters: ongoing actions are cancelled and the prop hidden before dialog starts,
        /// and the agent is stopped before BlendToFace disables it and moves the transform.
        /// </summary>
        public void StartInteraction()
        {
            if (!stateController)
            {
                stateController = animator.gameObject.GetComponent<StateBehaviourController>();
            }

            CancelCurrentActions();
            
            SetEquippedVisible(false);

            // Looks at a point 0.4 units above the player's origin.
            lookAround.LookTarget(Avatar.player0.gameObject, new Vector3(0, 0.4f, 0));
            if (!noDialogOnInteract)
            {
                List<DialogPoint> dialog = dialogManager.GetDialogFor(this, Avatar.player0);
                // No dialog available ends the interaction on both the player's and the villager's
                // side at once.
                if (dialog == null)
                {
                    Avatar.player0.StopAllInteraction();
                    EndInteraction();
                } else
                {
                    Avatar.player0.hud.dialog.StartDialog(this, dialog);
                }
            }
            DialogToShopInterface shop = GetComponentInChildren<DialogToShopInterface>();
            if (!!shop)
            {
                shop.interactor = GetComponent<InputReceiver>().interactor;
            }

            NavMeshAgent agent = GetComponent<NavMeshAgent>();
            // isStopped may only be set on an active agent, hence the enabled check.
            if (agent.enabled)
            {
                agent.isStopped = true;
            }
            stateController.StopEverything(sitting);
            StartCoroutine(BlendToFace(Avatar.player0.transform));
            villagerData.status.Seen("player");

            // A running villager conversation is cut short so the player interaction takes over
            // both villagers.
            if (currentConversation)
            {
                currentConversation.KillConversation();
                SetEquippedVisible(false);
            }

            // An empty setting name means interacting changes no global setting.
            if (!string.IsNullOrEmpty(villagerData.setOnInteract.settingName))
            {
                Globals.instanceSettings.Set(villagerData.setOnInteract);
            }
        }

        /// <summary>
        /// Shows or hides the held prop and sets its animator layer to weight 1 or 0; equipped and
        /// equippedMesh are always set together by the Equip methods, so a non-empty equipped means
        /// a mesh exists.
        /// </summary>
        public void SetEquippedVisible(bool visible)
        {
            if (!string.IsNullOrEmpty(equipped))
            {
                equippedMesh.SetActive(visible);
                if (equipped == ("fishing_rod"))
                {
                    animator.SetLayerWeight(animator.GetLayerIndex(fishingRodEquipLayer), visible ? 1 : 0);
                }
                else if (equipped == ("bug_net"))
                {
                    animator.SetLayerWeight(animator.GetLayerIndex(bugNetEquipLayer), visible ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Stops at most one activity in priority order: this villager's own interaction if it is
        /// not idle, else the object it is interacting with, else the current AI behaviour state.
        /// It then returns to Idle unless sitting and forgets the interaction target.
        /// </summary>
        public void CancelCurrentActions()
        {
            InteractableObject myReceiver = GetComponent<InteractableObject>();
            if (myReceiver.currentState != InteractableObject.InteractState.Idle)
            {
                myReceiver.StopInteraction();
            } else if (interactingWith)
            {
                interactingWith.GetComponent<InteractableObject>().StopInteraction();
            } else
            {
                
                BehaviourStateAI state = animator.GetAIStateBehaviour();
                if (state)
                {
                    state.StopState();
                }
            }
            if (!sitting)
            {
                animator.Play("Idle");
            }
            interactingWith = null;

        }

        /// <summary>
        /// Unlike CancelCurrentActions, this touches nothing when no AI state is active and does
        /// not check for sitting.
        /// </summary>
        public void StandStillForInteract()
        {
            BehaviourStateAI state = animator.GetAIStateBehaviour();
            if (state)
            {
                state.StopState();
                animator.Play("Idle");
            }
        }

        /// <summary>
        /// During a cutscene or while sitting the villager only turns its gaze and fires
        /// dialog_ready; otherwise it walks to 1.5 units in front of the target over blendTime,
        /// turning toward it, and fires dialog_ready at the end.
        /// </summary>
        public IEnumerator BlendToFace(Transform interactTarget)
        {
            if (FindObjectOfType<Cutscenes.CutsceneTemplate>())
            {
                animator.SetTrigger("dialog_ready");
                lookAround.canLookAway = false;
                lookAround.LookTarget(interactTarget.gameObject, true);
                yield break;
            }

            if (animator.GetLayerWeight(animator.GetLayerIndex("Sitting")) > 0)
            {
                animator.SetTrigger("dialog_ready");
                lookAround.canLookAway = false;
                lookAround.LookTarget(interactTarget.gameObject, true);
                yield break;
            }

            Vector3 startPosition = transform.position;
            Vector3 targetPosition = interactTarget.position + interactTarget.forward.normalized * 1.5f;

            // Both NavMesh components are off while the coroutine writes the transform directly,
            // and are re-enabled once the blend ends.
            GetComponent<NavMeshObstacle>().enabled = false;
            GetComponent<NavMeshAgent>().enabled = false;
            // Direction is captured once at the start, so the villager turns toward where the
            // target stood, at up to 7 radians per second.
            Vector3 targetDirection = transform.position - interactTarget.position;
            if (!sitting)
            {
                animator.Play("walk_to_dialog");
            }

            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0;
            while (t < blendTime)
            {
                Vector3 newDirection = Vector3.RotateTowards(transform.forward, -targetDirection, 7 * Time.deltaTime, 0);
                transform.rotation = Quaternion.LookRotation(newDirection);
                if (!dontBlendToConversation || sitting)
                {
                    if (!interactingWith)
                    {
                        // With blendTime 0.5, at t = 0.25 the villager is halfway between start
                        // and target.
                        transform.position = Vector3.Lerp(startPosition, targetPosition, t / blendTime);
                    }
                }
                t += Time.deltaTime;
                yield return wait;
            }
            if (!dontBlendToConversation)
            {
                // The last loop step ends with t just below blendTime, so this snaps to the exact
                // target.
                transform.position = targetPosition;
            }
            GetComponent<NavMeshObstacle>().enabled = true;
            GetComponent<NavMeshAgent>().enabled = true;
            animator.SetTrigger("dialog_ready");
            lookAround.canLookAway = false;
            lookAround.LookTarget(interactTarget.gameObject, true);
        }

        /// <summary>
        /// Reverses the interaction's visual state: stops the zoom audio, clears the interacting
        /// flag and shows the held prop again.
        /// </summary>
        public void EndInteraction()
        {
            gameCamera.PlayZoomAudio(false);
            animator.SetBool("interacting", false);
            SetEquippedVisible(true);
        }

        /// <summary>
        /// Upper-body patterns go into material slot 1, all others into slot 0. The slot's shared
        /// material is copied so other villagers using it stay unchanged, and the materials array
        /// is reassigned because Unity's getter returns a copy. When saving, both areas go to
        /// villagerData.Wear in the order upper then lower, with an unworn area as an empty string.
        /// </summary>
        public void WearThis(GameObject item, bool save = true)
        {
            Pattern pattern = item.GetComponent<Pattern>();
            int materialIdx =
                pattern.area == PatternType.UpperBody ?
                1 :
                0;

            Material lMat = Instantiate(bodyMesh.sharedMaterials[materialIdx]);
            lMat.name = "CustomMaterial";
            lMat.SetTexture("_ClothingTex", pattern.patternMaterial.GetTexture("_MainTex"));
            lMat.SetColor("_ClothingTint", pattern.patternMaterial.GetColor("_Tint"));

            Material[] mats = bodyMesh.materials;
            mats[materialIdx] = lMat;
            bodyMesh.materials = mats;

            if (save)
            {
                clothing[pattern.area] = pattern.guid;
                villagerData.Wear(new List<string> {
                    clothing[PatternType.UpperBody],
                    clothing[PatternType.LowerBody]
                });
            }
        }

        /// <summary>
        /// Resolves the guid through the ContentManager; an unknown guid logs a warning and leaves
        /// the clothing unchanged.
        /// </summary>
        public void WearThis(string guid, bool save = true)
        {
            GameObject item = FindObjectOfType<ContentManager>().Search(guid);
            if (!item)
            {
                WSDebug.LogWarning("Cannot find item to wear: " + guid, gameObject);
                return;
            }
            WearThis(item, save);
        }

        public void GoInteractWith(GameObject interactable)
        {
            queuedInteract = interactable;
        }

        /// <summary>
        /// Hands out the queued object once; a second call returns null until GoInteractWith queues
        /// another.
        /// </summary>
        public GameObject TakeQueuedInteract()
        {
            GameObject r = queuedInteract;
            queuedInteract = null;
            return r;
        }

        /// <summary>
        /// Snaps to the nearest NavMesh point within 10 units in any area; if none is found the raw
        /// location is used before the agent is enabled.
        /// </summary>
        public void Spawned(Vector3 location)
        {
            if (NavMesh.SamplePosition(location, out NavMeshHit hit, 10.0f, -1))
            {
                transform.position = hit.position;
            }
            else
            {
                transform.position = location;
            }
            GetComponent<NavMeshAgent>().enabled = true;
        }

        /// <summary>
        /// Reacts only when the facing check passes (if requested), the emotion has a reaction
        /// animation, and either the bubble is forced or the villager is idle, walking or has no AI
        /// state. A greeting replaces the reaction animation, and a normal bubble mood leaves the
        /// current mood alone.
        /// </summary>
        public void ReactTo(WaveBubble bubble)
        {
            if (bubble.checkFacing && !lookAround.InFrontOfMe(bubble.sender))
            {
                return;
            }
            if (!reactionLookup.ContainsKey(bubble.emotion))
            {
                return;
            }
            BehaviourStateAI state = animator.GetAIStateBehaviour();
            if (!bubble.force && !!state && state.GetType() != typeof(BehaviourStateAIIdle) && state.GetType() != typeof(BehaviourStateAIWalk))
            {
                return;
            }
            transform.LookAt(bubble.sender.transform);
            if (!stateController)
            {
                stateController = animator.gameObject.GetComponent<StateBehaviourController>();
            }
            stateController.StopEverything(false);
            if (!bubble.showGreeting)
            {
                animator.Play(reactionLookup[bubble.emotion]);
            }
            if (bubble.mood != Emotion.normal)
            {
                SetMood(bubble.mood);
            }
            if (bubble.showGreeting)
            {
                FindObjectOfType<AmbientDialog>().ShowGreeting(this, bubble.sender, true);
            }
        }

        public void MoveTo(Vector3 location, float delay = 0)
        {
            if (!stateController)
            {
                stateController = animator.gameObject.GetComponent<StateBehaviourController>();
            }
            StartCoroutine(DelayedMove(location, delay));
        }

        /// <summary>
        /// After the delay the villager is reset to idle and given walk-mode move data at normal
        /// walk speed for the controller to act on.
        /// </summary>
        private IEnumerator DelayedMove(Vector3 location, float delay)
        {
            yield return new WaitForSeconds(delay);
            stateController.animator.Play("idle");
            stateController._moveData = new StateBehaviourController.MoveBehaviourObject(StateBehaviourController.MoveBehaviourObject.Mode.Walk, location);
            stateController.animator.SetFloat("walk_speed", 1f);
        }

        public void Follow(GameObject toFollow)
        {
            if (!stateController)
            {
                stateController = animator.gameObject.GetComponent<StateBehaviourController>();
            }
            StartCoroutine(DelayFollow(toFollow));
        }

        /// <summary>
        /// Waits frame by frame until the state controller exists, then starts walking in follow
        /// mode. A Follower object is spawned only when none already follows this villager's data.
        /// </summary>
        private IEnumerator DelayFollow(GameObject toFollow)
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (!stateController)
            {
                yield return wait;
                stateController = animator.gameObject.GetComponent<StateBehaviourController>();
            }
            stateController.animator.SetFloat("walk_speed", 1f);
            stateController.animator.Play("walk");
            stateController._moveData = new StateBehaviourController.MoveBehaviourObject(StateBehaviourController.MoveBehaviourObject.Mode.Follow, toFollow.transform.position);
            List<Follower> already = new List<Follower>(FindObjectsOfType<Follower>())
                .Where(f => f.villager == this.villagerData)
                .ToList();
            if (already.Count == 0)
            {
                Instantiate(followerPrefab).GetComponent<Follower>().Follow(this);
            }
        }

        /// <summary>
        /// Needs stateController to have been fetched by an earlier call; only the first Follower
        /// matching this villager is stopped.
        /// </summary>
        public void StopFollow()
        {
            stateController.StopEverything(false);
            Follower[] followers = FindObjectsOfType<Follower>();
            foreach (Follower f in followers)
            {
                if (f.villager == villagerData)
                {
                    f.Stop();
                    return;
                }
            }
        }

        public void Seen()
        {
            villagerData.Seen(this.transform.position);
        }

        /// <summary>
        /// This villager becomes the initiator: its mood is cleared, it turns and blends toward the
        /// other villager, and the new conversation object drives both.
        /// </summary>
        public VillagerConversation HaveConversationWith(GameObject otherVillager)
        {
            StopMood();
            transform.LookAt(otherVillager.transform.position);
            StartCoroutine(BlendToFace(otherVillager.transform));
            currentConversation = Instantiate(conversationPrefab).GetComponent<VillagerConversation>();
            currentConversation.initiator = this;
            currentConversation.receiver = otherVillager.GetComponent<Villager>();
            currentConversation.StartCoversation();
            return currentConversation;
        }

        public void StopMood()
        {
            mood = Emotion.normal;
            if (!!moodFX)
            {
                Destroy(moodFX);
            }
        }

        /// <summary>
        /// The effect comes from the emotion's FaceEmotion; without one, or without its prefab, the
        /// old effect is still removed and none replaces it.
        /// </summary>
        public void SetMood(Emotion newMood)
        {
            mood = newMood;
            if (!!moodFX)
            {
                Destroy(moodFX);
            }
            FaceEmotion fe = faceAnim.GetEmotion(newMood);
            if (!!fe && !!fe.moodFXPrefab)
            {
                moodFX = Instantiate(fe.moodFXPrefab);
                // Attached beside the head mesh at its parent's origin, with world rotation reset
                // to identity.
                moodFX.transform.SetParent(faceAnim.headMesh.transform.parent, false);
                moodFX.transform.localPosition = Vector3.zero;
                moodFX.transform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// The flag makes StartInteraction skip its own dialog lookup so the given dialog is the
        /// one shown.
        /// </summary>
        public void StartForcedDialog(Avatar avatar, string dialog)
        {
            noDialogOnInteract = true;
            avatar.SetInteractObject(this.gameObject);
            avatar.StartInteraction();
            avatar.hud.dialog.StartDialog(this, dialog);
        }

        /// <summary>
        /// Both Equip methods put the prop in the right-hand attach point and turn its animator
        /// layer fully on.
        /// </summary>
        private void EquipFishingRod()
        {
            Transform RightHandTransform = Globals.FindTransform("attach_right", this.gameObject);
            equippedMesh = Instantiate(fishingRod, RightHandTransform);
            animator.SetLayerWeight(animator.GetLayerIndex(fishingRodEquipLayer), 1f);
            equipped = "fishing_rod";
        }

        private void EquipBugNet()
        {
            Transform RightHandTransform = Globals.FindTransform("attach_right", this.gameObject);
            equippedMesh = Instantiate(bugNet, RightHandTransform);
            animator.SetLayerWeight(animator.GetLayerIndex(bugNetEquipLayer), 1f);
            equipped = "bug_net";
        }

        /// <summary>
        /// Gates run in order: equipping must be allowed; a forced fishing rod skips the location
        /// checks; the location must allow it and be outdoors; tournament entrants always get a
        /// rod. Otherwise Random.Range(0, 10) &lt; 0.05 gives a 0.5% chance, split evenly between
        /// rod (roll of 5 or more) and net.
        /// </summary>
        public void RandomEquip()
        {
            if (!villagerData.allowEquipping)
            {
                return;
            }
            if (villagerData.alwaysEquipFishingRod)
            {
                EquipFishingRod();
                return;
            }
            GameLocationData level = FindObjectOfType<GameLocation>().locationData;
            if (!level.villagersCanEquip || level.indoors)
            {
                return;
            }
            if (!!Globals.currentEvent && Globals.currentEvent.fishingEvent)
            {
                Dallalor.Script.Seasonal.FishingTournamentController tournament = FindObjectOfType<Dallalor.Script.Seasonal.FishingTournamentController>();
                if (!!tournament && tournament.scores.ContainsKey(villagerData))
                {
                    EquipFishingRod();
                    return;
                }
            }
            if (Random.Range(0f, 10f) < (1f / 20f))
            {
                if (Random.Range(0f, 10f) >= 5f)
                {
                    EquipFishingRod();
                }
                else
                {
                    EquipBugNet();
                }
            }
        }

        /// <summary>
        /// Time.deltaTime equals the fixed step inside FixedUpdate. The ratio to agent speed is
        /// clamped to 0.5–1; for example, Medium (rate 1, speed 1) moving 0.01 units in a 0.02 step
        /// gives 0.5 m/s and rate 0.5, and standing still also gives 0.5.
        /// </summary>
        private void FixedUpdate()
        {
            movementSpeed = (transform.position - lastPosition).magnitude / Time.deltaTime;
            lastPosition = transform.position;
            animator.SetFloat("walk_anim_speed", animSpeed * Mathf.Clamp(movementSpeed / _navMeshAgent.speed, 0.5f, 1f));
        }

        public void SetQuestMarkerVisible(bool visible)
        {
            questMarker.SetActive(visible);
        }
    }
}
