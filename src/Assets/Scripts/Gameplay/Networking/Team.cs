/// <summary>
/// The two sides a lobby player can be on; team chat is routed by this value.
/// </summary>
public enum Team
{
    Blue,
    Red
}
