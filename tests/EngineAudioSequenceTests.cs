/*
 * Drives NR_EngineAudioSequence through the same calls as the example host and checks what would
 * be heard: whether the ignition source plays and what power the module gives its loop effect.
 * xUnit builds a fresh instance, and so a fresh part, for each test. HighLogic, FlightDriver, the
 * console, the clip database and Time.timeScale are static and shared, so the constructor and the
 * tests reset what they change. Most tests fly into the ignition, then change one condition of the
 * engine, vessel or game and run a frame.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// Plays the game's part as example/ does, on a part with two engines.
public class EngineAudioSequenceTests
{
    private readonly GameObject partObject = new GameObject("part");
    private readonly Part part;
    private readonly ModuleEnginesFX engine;
    private readonly NR_EngineAudioSequence module;
    private readonly StringWriter log = new StringWriter();

    public EngineAudioSequenceTests()
    {
        HighLogic.LoadedSceneIsFlight = true;
        FlightDriver.Pause = false;
        // Captures the Debug warnings and errors, which the stub writes to the console, so tests
        // can assert on them.
        Console.SetOut(log);
        GameDatabase.Instance.audioClips["ignite"] = new AudioClip { length = 1f };
        part = partObject.AddComponent<Part>();
        part.vessel = new Vessel();
        // A non-matching engine added first shows that the module picks its engine by engineID,
        // not by order.
        Add<ModuleEnginesFX>().engineID = "other";
        engine = Add<ModuleEnginesFX>();
        module = Add<NR_EngineAudioSequence>();
        engine.engineID = module.engineID = "main";
        module.ignitionClip = "ignite";
    }

    private T Add<T>() where T : PartModule, new()
    {
        T added = partObject.AddComponent<T>();
        added.part = part;
        part.Modules.Add(added);
        return added;
    }

    private AudioSource Source => part.transform.Find("NR_IgnitionAudio")?.gameObject.GetComponent<AudioSource>();

    private void Start()
    {
        module.OnStart(PartModule.StartState.Flying);
        module.OnStartFinished(PartModule.StartState.Flying);
    }

    private void Ignite()
    {
        engine.EngineIgnited = true;
        engine.flameout = false;
        engine.currentThrottle = 0.5f;
    }

    private void Run(float seconds = 0.02f)
    {
        for (int frames = (int)Math.Round(seconds / 0.02f); frames > 0; frames--)
        {
            AudioSource.AdvanceAll(0.02f);
            module.OnUpdate();
        }
    }

    /// <summary>
    /// The indexer throws if the module never set the effect, so the test where it may stay unset
    /// checks effectPower directly.
    /// </summary>
    private float Loop => part.effectPower[module.loopEffectName];

    private void Heard(AudioSource clip, bool clipPlaying, float loop)
    {
        Assert.Equal(clipPlaying, clip.isPlaying);
        Assert.Equal(loop, Loop, 2);
    }

    // Starts, ignites at throttle 0.5 and runs; 0.92 s reaches 0.9 s into the 1 s clip, mid-crossfade.
    private AudioSource Fly(float seconds = 0.92f)
    {
        Start();
        Ignite();
        Run(seconds);
        return Source;
    }

    [Fact]
    public void StartFindsTheEngineByIdAndMakesA3DSource()
    {
        module.maxVolumeDistance = 3f;
        Fly(0.02f);
        Heard(Source, true, 0f);
        Assert.Equal((1f, 8f), (Source.spatialBlend, Source.maxDistance));
    }

    [Fact]
    public void StartWithAMissingClipWarnsAndGoesStraightToTheLoop()
    {
        module.ignitionClip = "missing";
        Fly(0.02f);
        Assert.Contains("Missing ignition clip: missing", log.ToString());
        Assert.Null(Source);
        Assert.Equal(0.5f, Loop);
    }

    [Theory]
    [InlineData(true, "none")]
    [InlineData(false, "main")]
    public void StartWithNoMatchingEngineOrOutsideFlightStaysSilent(bool flight, string engineID)
    {
        HighLogic.LoadedSceneIsFlight = flight;
        module.engineID = engineID;
        Fly(0.02f);
        // In flight, the id 'none' matches no engine, which logs a warning but still makes a
        // source; outside flight nothing is logged and no source is made; in neither case is any
        // effect power set.
        Assert.Equal(flight, log.ToString().Contains("No matching ModuleEnginesFX for engineID none"));
        Assert.Empty(part.effectPower);
        Assert.Equal(flight, Source != null);
    }

    [Fact]
    public void AnEngineLitAtLoadGoesStraightToTheLoop()
    {
        // Lighting the engine before Start means the module meets a running engine, so the clip
        // does not play.
        Ignite();
        Start();
        Run();
        Heard(Source, false, 0.5f);
    }

    [Fact]
    public void IgnitionPlaysTheClipThenCrossfadesIntoTheLoop()
    {
        Fly(0.5f);
        Heard(Source, true, 0f);
        Assert.Equal(0.8f, Source.volume);
        Run(0.42f);
        // At 0.92 s, halfway through the fade, loop power is half the 0.5 throttle and the clip's
        // volume has fallen from 0.8 to 0.4.
        Heard(Source, true, 0.25f);
        Assert.Equal(0.4f, Source.volume, 2);
        Run(0.2f);
        engine.currentThrottle = 0.7f;
        // By now the 1 s clip has ended, since the stub stops a non-looping source at its length,
        // and the loop follows the new throttle within one frame.
        Run();
        Heard(Source, false, 0.7f);
    }

    [Fact]
    public void ACutMidIgnitionSkipsToTheLoop()
    {
        AudioSource clip = Fly();
        engine.currentThrottle = 0f;
        Run();
        Heard(clip, false, 0f);
        engine.currentThrottle = 0.5f;
        Run();
        Heard(clip, false, 0.5f);
    }

    [Fact]
    public void ShutdownAndFlameoutRearmTheClip()
    {
        AudioSource clip = Fly();
        engine.EngineIgnited = false;
        Run();
        Heard(clip, false, 0f);
        Ignite();
        Run();
        engine.flameout = true;
        Run();
        Heard(clip, false, 0f);
        Ignite();
        Run();
        Heard(clip, true, 0f);
    }

    [Fact]
    public void PauseHoldsTheClipAndSilencesTheLoop()
    {
        AudioSource clip = Fly();
        FlightDriver.Pause = true;
        Run();
        float held = clip.time;
        Run(0.1f);
        Heard(clip, false, 0f);
        // The clip's time holds while paused, so it was paused rather than stopped, which would
        // have rewound it to 0.
        Assert.Equal(held, clip.time);
        FlightDriver.Pause = false;
        Run();
        Assert.True(clip.isPlaying);
        Run(0.2f);
        Time.timeScale = 0f;
        Run();
        // Restored before the assertion, so a failure cannot leave timeScale at 0 for other tests.
        Time.timeScale = 1f;
        Heard(clip, false, 0f);
    }

    [Fact]
    public void PackingStopsBothAndUnpackingALitEngineGoesToTheLoop()
    {
        AudioSource clip = Fly();
        part.vessel.packed = true;
        Run();
        Heard(clip, false, 0f);
        part.vessel.packed = false;
        Run();
        // Unpacking with the engine still lit goes to the loop at throttle 0.5 without replaying
        // the clip.
        Heard(clip, false, 0.5f);
    }

    [Fact]
    public void DestroyingThePartSilencesItAndRemovesTheSource()
    {
        AudioSource clip = Fly();
        UnityEngine.Object.Destroy(partObject);
        Heard(clip, false, 0f);
        Assert.Null(Source);
    }
}
