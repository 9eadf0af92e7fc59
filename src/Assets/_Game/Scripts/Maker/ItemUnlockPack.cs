/*
 * A set of pieces that Unlock passes one at a time to the avatar; the pack type and the two flags
 * are only stored here for other components to read.
 */
using System.Collections.Generic;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Maker
{
    public class ItemUnlockPack : MonoBehaviour
    {
        public enum PackType { PIECES, Brushes }

        public PackType packType;
        public List<GameObject> pieces;
        public bool unlockedFromStart;
        public bool unlockIndividually;

        public void Unlock(Avatar avatar)
        {
            foreach (GameObject piece in pieces)
            {
                avatar.Unlock(piece);
            }
        }
    }
}
