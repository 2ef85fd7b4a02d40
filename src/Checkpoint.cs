
/// <summary>
/// Adds nothing to BaseCheckpoint; its behaviour all comes from the base class.
/// </summary>
public class Checkpoint : BaseCheckpoint
{ }
