
/// <summary>
/// Adds nothing to BaseStartTimeCollider; its behaviour all comes from the base class.
/// </summary>
public class StartTimeCollider : BaseStartTimeCollider
{}
