using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Character;
using Dallalor.Cutscenes;

namespace Dallalor.Dialog
{
    public class AmbientDialog : MonoBehaviour
    {
        [SerializeField]
        private DialogManager dialogManager;
        [SerializeField]
        private GameObject dialogUIPrefab;
        [SerializeField]
        private Canvas canvas;

        [HideInInspector]
        public bool inCutscene = false;

        Dictionary<Villager, GameObject> dialogBoxes = new Dictionary<Villager, GameObject>();
        /// <summary>
        /// Keeps the box 2 units above the speaker's position.
        /// </summary>
        Vector3 dialogOffset = new Vector3(0, 2, 0);

        /// <summary>
        /// Returns true only when a box was shown. DelayedResponse retries on false. Each villager
        /// has at most one box at a time.
        /// </summary>
        public bool ShowGreeting(Villager from, GameObject to, bool force = false)
        {
            //Multiple villagers can say this, need to check this before we choose the greeting, otherwise
            //the dialog manager can set the active response and run an outside quest.
            if (inCutscene)
                return false;

            if (FindObjectOfType<CutsceneTemplate>())
                return false;

            if (dialogBoxes.ContainsKey(from))
                return false;

            if (from.villagerData.dontAmbientGreet && !force)
                return false;

            DialogPoint greeting = dialogManager.GetAmbientGreeting(from);

            if (greeting == null)
                return false;

            //Translate the greeting when not using the default language
            if (Loc.currentLanguage != 0)
            {
                // Overwrites the lines of the DialogPoint that GetAmbientGreeting returned.
                greeting.lines = new List<string> { Loc.TranslateDialogPoint(greeting, from).content };
            }

            //Make sure the character doesn't have an event occurring,
            //ex sleeping, maybe we want him to respond to being woken up?
            if (from.animator.GetAIStateBehaviour() && !from.animator.GetAIStateBehaviour().canWave && !force)
                return false;

            //Do they want to greet random NPC's, No? Don't greet them.
            Villager target = to.GetComponent<Villager>();
            // Targets without a Villager component are greeted only when the speaker's
            // relationship level with "player" is nonzero, or when forced.
            if (!target && from.villagerData.GetRelationshipLevel("player") == 0 && !force)
                return false;

            //Simulate greeting responses for npc to npc greetings.
            if (target)
            {
                //if the target isn't facing me, don't respond!
                if (!target.lookAround.InFrontOfMe(from.gameObject))
                {
                    //character isn't facing me, let's disregard the greeting, cause they're not aware of me.
                    return false;
                }

                // Runs on the target, so the reply stops if the target is disabled.
                target.StartCoroutine(DelayedResponse(target, from));
            }

            GameObject obj = Instantiate(dialogUIPrefab);
            obj.transform.SetParent(canvas.transform, false);
            MoveDialog(obj.GetComponent<RectTransform>(), from.gameObject);

            dialogBoxes.Add(from, obj);
            obj.GetComponent<UI_AmbientDialog>().Init(from, to, greeting);

            // Marks the target as seen. DelayedResponse checks this, which stops two villagers
            // replying to each other endlessly.
            from.villagerData.status.Seen(target ? target.villagerData.name : "player");

            //play the waving animation additively over existing animations
            from.animator.SetLayerWeight(from.animator.GetLayerIndex("Waving"), 1);
            from.animator.Play("WaveAdditive", from.animator.GetLayerIndex("Waving"));

            return true;
        }

        private void Update()
        {
            List<Villager> keysToRemove = new List<Villager>();
            // Entries are removed after the loop, because removing keys while enumerating a
            // Dictionary throws.
            foreach (KeyValuePair<Villager, GameObject> item in dialogBoxes)
            {
                //If we destroyed one of the talkers somehow get rid of the UI
                if (item.Key == null)
                {
                    Destroy(item.Value);
                }
                else if (item.Value == null)
                {
                    keysToRemove.Add(item.Key);
                }
                else
                {
                    MoveDialog(item.Value.GetComponent<RectTransform>(), item.Key.gameObject);
                }
            }

            foreach (Villager item in keysToRemove)
            {
                dialogBoxes.Remove(item);
            }
        }

        void MoveDialog(RectTransform rect, GameObject follow)
        {
            rect.position = Globals.WorldToCanvasPoint(follow.transform.position + dialogOffset, canvas);
        }


        /// <summary>
        /// Here from is the responder. It waits 1 to 1.5 seconds, then tries up to 3 times, 1
        /// second apart.
        /// </summary>
        IEnumerator DelayedResponse(Villager from, Villager to)
        {
            yield return new WaitForSeconds(Random.Range(1f, 1.5f));

            if (from.villagerData.status.HasSeen(to.villagerData.name))
            {
                yield break;
            }
            int tries = 0;
            bool succeeded = false;
            while (tries < 3 && !succeeded)
            {
                succeeded = ShowGreeting(from, to.gameObject, false);
                yield return new WaitForSeconds(1f);
                tries++;
            }
           
        }
    }
}
