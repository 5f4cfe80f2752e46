/*
 * Tests IgnitionSequence on its own. Begin starts ignition. ThrottleClosed after Begin, or a clip
 * that is done, switches to the running gains. Reset returns to Waiting. Sample(time, length,
 * fade, playing) gives the ignition and running gains for the moment.
 */
using MileRo.Audio;
using Xunit;

public class IgnitionSequenceTests
{
    [Fact]
    public void ThrottleClosedCompletesOnlyFromIgnitionAndResetRearms()
    {
        var sequence = new IgnitionSequence();
        sequence.ThrottleClosed();
        // Before Begin, ThrottleClosed has no effect and both gains are 0.
        Assert.Equal(new SequenceGains(0f, 0f), sequence.Sample(0.5f, 1f, 0.2f, true));
        sequence.Begin();
        sequence.ThrottleClosed();
        Assert.Equal(new SequenceGains(0f, 1f), sequence.Sample(0.5f, 1f, 0.2f, true));
        sequence.Reset();
        Assert.Equal(SequencePhase.Waiting, sequence.Phase);
    }

    [Theory]
    [InlineData(0.79f, 0.2f, 1f)]
    [InlineData(0.9f, 0.2f, 0.5f)]
    [InlineData(0.75f, 2f, 0.5f)] // the fade is clamped to half the clip
    [InlineData(0.99f, -1f, 1f)]
    public void SampleCrossfadesOverTheClipsLastSeconds(float time, float fade, float ignition)
    {
        var sequence = new IgnitionSequence();
        sequence.Begin();
        // With a 1 s clip and a 0.2 s fade, 0.9 s is mid-fade and gives 0.5 each; a 2 s fade is
        // clamped to 0.5 s, so 0.75 s is mid-fade too.
        SequenceGains gains = sequence.Sample(time, 1f, fade, true);
        Assert.Equal(ignition, gains.Ignition, 3);
        Assert.Equal(1f - ignition, gains.Running, 3);
    }

    [Theory]
    [InlineData(0.5f, 1f, false)]
    [InlineData(0f, 0f, true)]
    [InlineData(1.2f, 1f, true)]
    public void SampleHandsOverToRunningWhenTheClipIsDone(float time, float length, bool playing)
    {
        var sequence = new IgnitionSequence();
        sequence.Begin();
        Assert.Equal(new SequenceGains(0f, 1f), sequence.Sample(time, length, 0.2f, playing));
        Assert.Equal(SequencePhase.Running, sequence.Phase);
    }
}
