/// <summary>
/// Represents a vehicle controlled by a Pro Racing AI.
/// </summary>
public interface AIControlledVehicle
{
    #region Methods
    /// <summary>
    /// Gets the AI driving this vehicle.
    /// </summary>
    /// <returns>The AI that is driving this vehicle.</returns>
    ProRacingAI GetAI();
    #endregion
}
