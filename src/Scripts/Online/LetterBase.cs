/*
 * Serializable letter record with an id, read and deleted flags, contents, sender, delivery day
 * and attachment ids, plus a copy constructor and removal of one attachment id per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Online
{

    [System.Serializable]
    public class LetterBase
    {

        public string id;

        public bool read;
        public string contents;

        public string[] attachments;
        public bool deleted;

        public string sender = "";
        public int deliverDay = -1;

        /// <summary>
        /// Copies everything except id and deleted, and shares the attachments array reference.
        /// </summary>
        public LetterBase(LetterBase copyFrom)
        {

            this.read = copyFrom.read;
            this.sender = copyFrom.sender;
            this.contents = copyFrom.contents;

            this.attachments = copyFrom.attachments;
            this.deliverDay = copyFrom.deliverDay;
        }

        public LetterBase() { }

        public bool RemoveAttachment(string id)
        {

            int index = -1;

            // The scan keeps the last match, so removing "a" from [a, b, a] gives [a, b].
            for(int i = 0; i < attachments.Length; i++)
            {
                if(attachments[i] == id)
                {
                    index = i;
                }
            }

            if(index == -1)
            {
                return false;
            }

            List<string> att = new List<string>(attachments);

            att.RemoveAt(index);
            attachments = att.ToArray();

            return true;

        }

    }

}
