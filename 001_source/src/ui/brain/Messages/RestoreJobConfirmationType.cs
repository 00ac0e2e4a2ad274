/*
 * Two-valued restore job confirmation; AllGood is the zero default.
 */
namespace ui.brain.Messages
{
	public enum RestoreJobConfirmationType
    {
		AllGood,
		Error
	}
}
