/*
 * Declares inspector settings for training mode, a path format string and a parameter enum, adding
 * no methods to BaseMachineLearning.
 */
using UnityEngine;

public class MachineLearning : BaseMachineLearning
{
    [Header("MachineLearning and RacingLine shared settings")]
    [Tooltip("The rigidbody of the racing car")]
    public Rigidbody AIRigidbody;
    public MachineLearningConstraints constraints;
    [Tooltip(@"Set the step value for the steering angle during training mode.
Smaller = slower, but allows for finer control")]
    public float stepValue = 0.01f;

    [Tooltip(@"Set the simulation speed during training mode. 
0.0 = paused; 
1.0 = real time; 
Larger = faster (and fewer evaluations per lap because the controller sees less states on each lap). 
Values larger than 10.0 are never recommended.")]
    public float simulationSpeedMultiplier = 10.0f;

    /// <summary>
    /// The arguments are a name, a number zero-padded to eight digits and an extension, so run, 42
    /// and txt give run_00000042.txt.
    /// </summary>
    protected static string PATH_FORMAT = "{0}_{1:00000000}.{2}";

    /// <summary>
    /// Members take the values 0, 1 and 2 in declared order, so reordering them changes their
    /// numbers.
    /// </summary>
    protected enum Parameter
    {
        Grip,
        Deceleration,
        LookAhead
    }
}
