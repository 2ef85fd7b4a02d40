/// <summary>
/// Training constraints of MachineLearning; the engine's serializer keeps it with the component.
/// </summary>
[System.Serializable]
public class MachineLearningConstraints
{ }
