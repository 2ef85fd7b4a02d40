/*
 * Checks that a MachineLearning component added by its type name derives from BaseMachineLearning
 * and starts with these training values.
 */
using UnityEngine;
using Xunit;

public class SettingsTests : SceneTest
{
	[Fact]
	public void MachineLearningIsPlacedByNameWithItsTrainingSettings()
	{
		MachineLearning settings = new GameObject("trainer").AddComponent("MachineLearning") as MachineLearning;

		Assert.IsAssignableFrom<BaseMachineLearning>(settings);
		Assert.Equal(0.01f, settings.stepValue);
		Assert.Equal(10f, settings.simulationSpeedMultiplier);
	}
}
