
/// <summary>
/// Adds nothing to BaseRacingLine; its behaviour all comes from the base class.
/// </summary>
public class RacingLine : BaseRacingLine
{

}
