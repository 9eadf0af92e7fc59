/*
 * Plain enumerations shared across the core namespace: supported languages, emotions, seasons,
 * interaction axes, transform operations, times of day, request states and controller buttons.
 */
namespace Dallalor.Core
{
	public enum SupportedLanguages { English, French, Italian, German, Spanish, Russian, TraditionalChinese, Japanese, SimplifiedChinese, Polish, Brazilian, Korean }

	public enum Emotion {	normal, happy, question, strain, random, impressed, wave, shocked, angry, frustrated, seriously, laughing, crying, happy_wink, drained, rummage_right, look_down	}

	public enum Season {	Spring, Summer, Autumn, Winter	}

	public enum InteractAxis {	X, Y, Z, All	}

	public enum TransformType { 	Translate, Rotate, Scale, All, Delete, Duplicate, Undo	}

	public enum TimeOfDay {	Morning, Lunch, Afternoon, Evening, Night	} 
	
	/// <summary>
	/// Members take implicit integers from zero in declared order, so inserting or reordering
	/// members changes the underlying value of every member after that point.
	/// </summary>
	public enum RequestStatus
	{
		None,
		Pending,
		InProgress,
		TimeLapsed,
		WaitingForPlacement,
		PlacementComplete
	}

	public enum InputButton
	{
		A,
		B,
		X,
		Y,
		Start,
		L1,
		L2,
		L3,
		R1,
		R2,
		R3,
		Pad_Left,
		Pad_Right,
		Pad_Up,
		Pad_Down
	}
}
