/*
 * Enumerates two collected kinds, fish and insect.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Quests;
using UnityEngine;

namespace Dallalor.Cutscenes
{
	public enum CollectedType
	{
		Fish, Insect	
	}
}
