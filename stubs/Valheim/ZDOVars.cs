// Stand-in for Valheim's ZDOVars: the hashed ZDO keys the game uses.
public static partial class ZDOVars
{
	/// <summary>
	/// Only these keys exist here; the game's ZDOVars holds many more.
	/// </summary>
	public static readonly int s_rightItem = "RightItem".GetStableHashCode();
	public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
	public static readonly int s_creator = "creator".GetStableHashCode();
	public static readonly int s_stack = "stack".GetStableHashCode();
	public static readonly int s_quality = "quality".GetStableHashCode();
	public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
	public static readonly int s_health = "health".GetStableHashCode();
}
