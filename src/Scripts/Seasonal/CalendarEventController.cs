/*
 * Base for the component on an event prefab, whose Save persists that event's progress.
 */
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Script.Seasonal
{
	public abstract class CalendarEventController : MonoBehaviour
	{
		public abstract void Save();
	}
}
