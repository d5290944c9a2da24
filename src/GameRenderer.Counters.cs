using System.Diagnostics;
using Godot;

public partial class GameRenderer : Control
{
	/// <summary>
	/// Empty until a live code is seen; a different code marks a new live session.
	/// </summary>
	private string _liveCodeSeen = "";
	/// <summary>
	/// Side stats refresh at most twice per second; the accumulator gathers elapsed time until half
	/// a second has passed.
	/// </summary>
	private const double SideStatsHz = 2.0;
	private const float SideStatsShiftFlash = 0.75f;
	// Last whole second the pause overlay announced. -1 = nothing announced yet.
	private int _lastPauseTickSecond = -1;
}
