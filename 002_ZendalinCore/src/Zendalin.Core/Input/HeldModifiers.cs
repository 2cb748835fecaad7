namespace Zendalin.Core.Input;

/// <summary>Which modifier keys are physically down right now.</summary>
/// <remarks>
/// Just which are down. A transfer to another app waits for them to release (see
/// <see cref="PasteTiming.ShouldWaitForModifiers"/>).
/// </remarks>
public readonly record struct HeldModifiers(bool Win, bool Alt, bool Shift) {
	/// <summary>A modifier the user's paste combination could be hiding behind.</summary>
	public bool Any => Win || Alt || Shift;
}
