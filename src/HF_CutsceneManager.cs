using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Environment;
using Dallalor.Items;
using Dallalor.Items.Item_Wrappers;
using Dallalor.Quests;
using Dallalor.Sound;
using Dallalor.Village;
using UnityEngine;

namespace Dallalor.Cutscenes
{
	public enum CollectedType
	{
		Fish, Insect	
	}
}
