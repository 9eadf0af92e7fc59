using UnityEngine;
using Dallalor.Core;
using Dallalor.Tutorial;
using FMODUnity;
using Dallalor.Mail;
using Dallalor.Island;
using Dallalor.Items;
using Dallalor.Quests;
using TextAnimatorForUnity.Samples;
using Dallalor.Cutscenes;
using Dallalor.Apartment;

namespace Dallalor.Dialog
{
	public enum DialogStyle {Shy=0, Excited=1, Grumpy=2, Lazy=3, Snooty=4, Cool=5}
}
