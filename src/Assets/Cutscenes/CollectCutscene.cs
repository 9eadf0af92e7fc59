/*
 * Plays the short celebration sequence after the player catches a fish or an insect. Collect
 * builds a hidden display copy of the catch, sets its size, records the catch through
 * collectionSave and starts the Animate coroutine. Animate frames the camera, fills in the size,
 * name and record UI, and shows the copy in the avatar's left hand. EndCutscene does nothing until
 * Animate sets skippable, then runs Complete, which restores camera and HUD, may open the
 * collection book, destroys the copy and this object, and adds the caught prefab to the inventory.
 * Fields set in Collect are read by both coroutines, so Collect must run first.
 */
using UnityEngine;
using System.Collections;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI;
using System.Collections.Generic;
using Dallalor.Fishing;
using Dallalor.Player;
using Dallalor.World;
using TMPro;
using static Dallalor.Core.CollectionSave;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Cutscenes
{
    public class CollectCutscene : MonoBehaviour
    {
        private Avatar avatar;
        private int size;
        /// <summary>
        /// True when the save data did not yet list this item in the collection book at catch time;
        /// Complete uses it to decide whether to open the book.
        /// </summary>
        private bool firstTime;
        private string collectedName;
        private GameObject collectedInstance;

        private CollectedType collectedType;

        [SerializeField]
        CollectionSave collectionSave;

        [SerializeField]
        List<GameObject> sizeUIObjects;
        [SerializeField]
        TextMeshProUGUI sizeText;
        [SerializeField]
        TextMeshProUGUI nameText;
        [SerializeField]
        RawImage itemImage;
        [SerializeField]
        GameObject recordUI;
        [SerializeField]
        Animation recordAnimation;
        [SerializeField]
        GameObject collectionUI;
        [SerializeField]
        GameObject canvas;
        GameCameraFollow gameCam;
        /// <summary>
        /// Gate between Animate and EndCutscene: set only near the end of Animate and cleared as
        /// soon as EndCutscene accepts a call.
        /// </summary>
        private bool skippable;

        [SerializeField]
        Animation starsAnimation;
        [SerializeField]
        GameObject starsCanvas;

        Animator collectedAnimator;

        string collectedGuid = "";

        [SerializeField]
        float cameraDistance = 10;

        public void Collect(GameObject collected, Avatar avatar)
        {
            canvas.SetActive(false);
            starsCanvas.SetActive(false);

            this.avatar = avatar;
            this.avatar.SetInteractObject(this.gameObject);
            this.avatar.StartInteraction();
            avatar.PutAwayTool(true);
            avatar.gameObject.transform.rotation = Quaternion.identity;

            Fish fish = collected.GetComponent<Fish>();

            // For a fish the copy is made from fish.fish rather than from the caught object
            // itself, and that same object supplies the thumbnail, name and guid below.
            collectedInstance = fish ? Instantiate(fish.fish.gameObject) : Instantiate(collected.gameObject);
            collectedInstance.transform.SetParent(this.gameObject.transform);

            if (fish)
            {
                itemImage.texture = FindObjectOfType<ContentManager>().GetThumbnail(fish.fish.gameObject);
            } else
            {
                itemImage.texture = FindObjectOfType<ContentManager>().GetThumbnail(collected);
            }

            bool record;

            if (fish)
            {
                // The size is drawn within the species' range, and the scale is relative to its
                // maximum, e.g. range 10–40 cm and a roll of 20 gives 20 / 40 = 0.5 times
                // visualMeshDefaultScale.
                float fishSize = Random.Range(fish.fish.minMaxSizeCM.x, fish.fish.minMaxSizeCM.y);
                float scale = (fishSize / fish.fish.minMaxSizeCM.y) * fish.fish.visualMeshDefaultScale;
                collectedInstance.transform.localScale = new Vector3(scale, scale, scale);

                // Fish sizes are in centimetres; insect sizes are shown with the millimetre suffix
                // in Animate.
                size = Mathf.RoundToInt(fishSize);
                collectedName = Loc.Translate(fish.fish.gameObject);
                collectedGuid = fish.fish.GetComponent<ItemBase>().guid;
                Destroy(collectedInstance.GetComponent<Fish>());
                collectedType = CollectedType.Fish;

                MeshRenderer mr = collectedInstance.GetComponent<MeshRenderer>();
                if (mr) mr.material.SetFloat("_Speed", 0f);
            }
            else
            {
                // Anything that is not a fish must carry an Insect component on its copy; its size
                // and meshScale are used as they are.
                Insect insect = collectedInstance.GetComponent<Insect>();

                size = Mathf.RoundToInt(insect.size);
                collectedInstance.transform.localScale = new Vector3(insect.meshScale, insect.meshScale, insect.meshScale);
                collectedName = Loc.Translate(collected.gameObject);
                insect.visible = true;
                insect.enabled = false;
                insect.ShowCollected();

                if (insect.animator)
                {
                    // The animator is kept before the Insect component is destroyed so Animate can
                    // play its "Cutscene" state.
                    collectedAnimator = insect.animator;
                }

                collectedGuid = collected.GetComponent<ItemBase>().guid;
                Destroy(insect);
                collectedType = CollectedType.Insect;
            }

            // Catch's return value becomes the record flag shown in Animate; it runs before
            // firstTime is read.
            record = collectionSave.Catch(collectedGuid, size, fish ? CollectedItem.Type.Fish : CollectedItem.Type.Bug);
            // Complete later sets inCollectionBook to true, so only the first qualifying catch of
            // an item opens the book.
            firstTime = !collectionSave.GetCollectionData(collectedGuid).inCollectionBook;

            // Hidden until Animate reveals it 0.6 seconds in, after the avatar's success animation
            // has started.
            collectedInstance.SetActive(false);
            avatar.animator.Play("Idle");
            StartCoroutine(Animate(record));
        }

        IEnumerator Animate(bool record)
        {
            avatar.hud.SetActive(false, true);
            gameCam = FindObjectOfType<GameCameraFollow>();
            avatar.gameObject.transform.rotation = Quaternion.identity;
            gameCam.followTransform = avatar.transform;
            gameCam.transform.position = this.avatar.transform.position;
            gameCam.FocusOn(avatar.gameObject.transform.position + new Vector3(-0.5f, 0.4f, -1f), cameraDistance, 0.55f);
            gameCam.Rotate(-40, 0.6f);

            // E.g. a fish of size 23 shows "23" followed by the translated centimetre suffix.
            sizeText.text = size.ToString() + (collectedType == CollectedType.Fish ? Loc.Translate("centimeter_suffix") : Loc.Translate("millimeter_suffix"));

            // This runs in the same frame as Collect, before Unity carries out the deferred
            // Destroy of the Insect component, so the component can still be read. Placed insects
            // hide the size UI and never show the record banner.
            if(collectedType == CollectedType.Insect && collectedInstance.GetComponent<Insect>().placedInsect)
            {
                foreach(var o in sizeUIObjects)
                {
                    o.SetActive(false);
                }

                record = false;
            }

            nameText.text = collectedName;

            avatar.animator.Play("CollectSuccess");
            avatar.gameObject.transform.eulerAngles = Vector3.zero;
            yield return new WaitForSeconds(0.6f);

            canvas.SetActive(true);
            starsCanvas.SetActive(true);
            starsAnimation.Play();

            // The record animation plays either way; only the banner's visibility depends on
            // record.
            recordUI.SetActive(record);
            recordAnimation.Play();

            // The stars effect is removed 0.3 seconds after it starts.
            Destroy(starsCanvas, 0.3f);

            collectedInstance.SetActive(true);

            if (collectedAnimator)
            {
                collectedAnimator.Play("Cutscene");
            }

            // The copy is held 0.2 units above the left-hand attach point, with a different
            // rotation for fish and insects.
            collectedInstance.transform.position = avatar.GetAttachPoint(AttachLocation.LeftHand).position + new Vector3(0,0.2f,0);
         
            if(collectedType == CollectedType.Fish)
            {
                collectedInstance.transform.eulerAngles = new Vector3(0, -80, 0);
            } else
            {
                collectedInstance.transform.eulerAngles = new Vector3(-140, 0, 180);
            }

            // From here EndCutscene may start Complete; the record animation is stopped one second
            // later even if Complete is already running.
            skippable = true;
            yield return new WaitForSeconds(1.0f);
            recordAnimation.Stop();
        }

        public void EndCutscene()
        {
            // Calls before Animate reaches its end are ignored, and clearing the flag makes
            // repeated calls start Complete only once.
            if (!skippable)
                return;

            skippable = false;
            StartCoroutine(Complete());
        }

        IEnumerator Complete()
        {
            MeshRenderer mr = collectedInstance.GetComponent<MeshRenderer>();
            // Hides the copy at once, since it is destroyed only later in this coroutine.
            if (mr) mr.enabled = false;

            avatar.GetComponentInChildren<Animator>().SetTrigger("collection_complete");
            avatar.GetComponentInChildren<Animator>().SetBool("fishing", false);
            canvas.SetActive(false);
            gameCam.ReturnCamera(0.5f);

            GameObject collection = null;
            bool boobyPrize = false;

            if (collectedType == CollectedType.Fish)
            {
                // A fish copy is expected to carry FishVariant; booby-prize catches never open the
                // collection book.
                boobyPrize = collectedInstance.GetComponent<FishVariant>().boobyPrize;
            }

            // The prefab is looked up from the copy, so this must happen before the copy is
            // destroyed below.
            GameObject collectedPrefab = Globals.contentManager.Search(collectedInstance);

            if (firstTime && !boobyPrize)
            {
                yield return new WaitForSeconds(0.2f);
                collection = Instantiate(collectionUI);
                collection.GetComponent<CollectionBook>().ShowCollecting(collectedPrefab, this.avatar);
                collectionSave.GetCollectionData(collectedGuid).inCollectionBook = true;
            }

            avatar.hud.SetActive(true, true);

            Destroy(collectedInstance);
            avatar.StopAllInteraction();
            // Waits a frame after stopping all interaction before handing the collection book to
            // the avatar as its new interaction.
            yield return new WaitForEndOfFrame();

            if (collection)
            {
                avatar.ReplaceInteraction(collection);
            }

            avatar.GetOutTool(true);
            yield return new WaitForEndOfFrame();

            Destroy(this.gameObject);
            // The inventory prompt runs as a coroutine on the avatar because coroutines on this
            // object stop once it is destroyed.
            avatar.StartCoroutine(avatar.inventory.AddWithPromptRoutine(new ObjectAmount(collectedPrefab, 1), this.avatar, true, false));
        }
    }
}
