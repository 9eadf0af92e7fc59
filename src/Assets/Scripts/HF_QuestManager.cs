/*
 * Enumerates four attachment locations: both hands, the back and the head.
 */
namespace Dallalor.Core.DataObjects
{
	public enum AttachLocation { LeftHand, RightHand, Back, Head }
}
