/*
 * Defines dialog styles with explicit integer values zero through five.
 */
using UnityEngine;
using Dallalor.Core;
using FMODUnity;
using Dallalor.Quests;
using Dallalor.Cutscenes;

namespace Dallalor.Dialog
{
	public enum DialogStyle {Shy=0, Excited=1, Grumpy=2, Lazy=3, Snooty=4, Cool=5}
}
