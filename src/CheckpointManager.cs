
/// <summary>
/// Adds nothing to BaseCheckpointManager; its behaviour all comes from the base class.
/// </summary>
public class CheckpointManager : BaseCheckpointManager
{ }
