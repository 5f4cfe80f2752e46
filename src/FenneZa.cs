/*
 * Plays a one-shot ignition clip when an engine part lights, then crossfades into a looping part
 * effect whose power follows throttle. IgnitionSequence is a three-phase state machine. Each
 * OnUpdate, the PartModule reads the engine's state, moves the phase, passes the AudioSource
 * playhead to Sample, and applies the two returned gains to the clip volume and the loop effect.
 * Pause, unload, deactivation and destruction silence both sounds. Except on pause, they then
 * reset the phase from whether the engine is lit now, so an engine that is already burning goes
 * straight to the loop without replaying ignition.
 */
using System;
using UnityEngine;

namespace MileRo.Audio
{
    public enum SequencePhase
    {
        Waiting = 0,
        Ignition = 1,
        Running = 2
    }

    public struct SequenceGains
    {
        public float Ignition;
        public float Running;

        public SequenceGains(float ignition, float running)
        {
            Ignition = ignition;
            Running = running;
        }
    }

    /// <summary>
    /// Phase changes only through the calls below; Sample itself can move Ignition to Running once
    /// the clip ends.
    /// </summary>
    public sealed class IgnitionSequence
    {
        public SequencePhase Phase { get; private set; }

        public void Initialize(bool engineAlreadyEnabled)
        {
            // A lit, non-flamed-out engine starts in Running, so the clip is skipped.
            Phase = engineAlreadyEnabled ? SequencePhase.Running : SequencePhase.Waiting;
        }

        public void Begin()
        {
            Phase = SequencePhase.Ignition;
        }

        public void Reset()
        {
            Phase = SequencePhase.Waiting;
        }

        public void Complete()
        {
            Phase = SequencePhase.Running;
        }

        /// <summary>
        /// Cutting throttle mid-ignition jumps to Running, so reopening the throttle resumes the
        /// loop instead of replaying the clip; in Waiting or Running this does nothing.
        /// </summary>
        public void ThrottleClosed()
        {
            if (Phase == SequencePhase.Ignition)
                Complete();
        }

        public SequenceGains Sample(float sourceTime, float clipLength, float requestedFade,
            bool sourceIsPlaying)
        {
            if (Phase == SequencePhase.Waiting)
                return new SequenceGains(0f, 0f);

            if (Phase == SequencePhase.Running)
                return new SequenceGains(0f, 1f);

            // The clip stopped, has no length, or the playhead passed its end, so ignition is over
            // and the loop takes full gain.
            if (!sourceIsPlaying || clipLength <= 0f || sourceTime >= clipLength)
            {
                Complete();
                return new SequenceGains(0f, 1f);
            }

            // The fade is clamped to between 0 and half the clip. For a 2 s clip with 0.2
            // requested, the crossfade starts at 1.8 s; at 1.9 s, t = 0.1 / 0.2 = 0.5, giving
            // gains 0.5 and 0.5. A request of 5 s on the same clip becomes 1 s.
            float fade = Math.Min(Math.Max(requestedFade, 0f), clipLength * 0.5f);
            // With a zero fade the clip keeps full gain until it ends, then the loop cuts in at
            // once.
            if (fade <= 0f || sourceTime < clipLength - fade)
                return new SequenceGains(1f, 0f);

            float t = Math.Min(1f, Math.Max(0f, (sourceTime - (clipLength - fade)) / fade));
            return new SequenceGains(1f - t, t);
        }
    }
}

public sealed class NR_EngineAudioSequence : PartModule
{
    /// <summary>
    /// Empty matches the first ModuleEnginesFX on the part.
    /// </summary>
    [KSPField] public string engineID = string.Empty;
    [KSPField] public string ignitionClip = string.Empty;
    [KSPField] public string loopEffectName = "nrEngineLoop";
    [KSPField] public float ignitionVolume = 0.8f;
    [KSPField] public float crossfadeSeconds = 0.2f;
    [KSPField] public float minimumThrottle = 0.001f;
    /// <summary>
    /// Becomes the source's maxDistance, never below its fixed minDistance of 8.
    /// </summary>
    [KSPField] public float maxVolumeDistance = 500f;

    private readonly MileRo.Audio.IgnitionSequence sequence =
        new MileRo.Audio.IgnitionSequence();
    private ModuleEnginesFX engine;
    private AudioSource ignitionSource;
    /// <summary>
    /// This is set even when no engine is found, so OnUpdate does not retry the search every frame.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// True only after this module paused the clip, so UnPause answers only its own Pause.
    /// </summary>
    private bool sourcePaused;

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        if (!HighLogic.LoadedSceneIsFlight)
            return;
        FindEngine();
        CreateSource();
    }

    public override void OnStartFinished(StartState state)
    {
        base.OnStartFinished(state);
        if (HighLogic.LoadedSceneIsFlight) InitializeCycle();
    }

    private void FindEngine()
    {
        if (engine != null || part == null) return;
        foreach (PartModule module in part.Modules)
        {
            ModuleEnginesFX candidate = module as ModuleEnginesFX;
            if (candidate != null &&
                (string.IsNullOrEmpty(engineID) || candidate.engineID == engineID))
            {
                engine = candidate;
                return;
            }
        }
    }

    private void CreateSource()
    {
        if (ignitionSource != null) return;
        if (part == null || string.IsNullOrEmpty(ignitionClip))
            return;

        AudioClip clip = GameDatabase.Instance.GetAudioClip(ignitionClip);
        if (clip == null)
        {
            // Without a source, the Waiting branch in OnUpdate completes at once and only the loop
            // plays.
            Debug.LogWarning($"[FenneZa] Missing ignition clip: {ignitionClip}; using stock running audio.");
            return;
        }

        GameObject child = new GameObject("NR_IgnitionAudio");
        child.transform.SetParent(part.transform, false);
        ignitionSource = child.AddComponent<AudioSource>();
        ignitionSource.playOnAwake = false;
        ignitionSource.loop = false;
        ignitionSource.clip = clip;
        ignitionSource.pitch = 1f;
        // The volume stays 0 until ignition begins and is then set each frame from the sampled
        // gain.
        ignitionSource.volume = 0f;
        ignitionSource.spatialBlend = 1f;
        ignitionSource.dopplerLevel = 0f;
        ignitionSource.minDistance = 8f;
        ignitionSource.maxDistance = Mathf.Max(ignitionSource.minDistance, maxVolumeDistance);
        ignitionSource.rolloffMode = AudioRolloffMode.Logarithmic;
        ignitionSource.ignoreListenerPause = false;
    }

    private void InitializeCycle()
    {
        FindEngine();
        if (engine == null)
        {
            Debug.LogError($"[FenneZa] No matching ModuleEnginesFX for engineID {engineID}");
            initialized = true;
            return;
        }

        sequence.Initialize(engine.EngineIgnited && !engine.flameout);
        initialized = true;
        // Keeps the loop silent until the first update sets its power.
        SetLoop(0f);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();
        if (!HighLogic.LoadedSceneIsFlight)
            return;
        if (!initialized) InitializeCycle();
        if (engine == null) return;

        // A packed or missing vessel gets silenced and its phase reset from the engine state.
        if (vessel == null || vessel.packed)
        {
            SuspendForUnload();
            return;
        }

        if (FlightDriver.Pause || Time.timeScale <= 0f)
        {
            SetLoop(0f);
            // The clip is paused only during Ignition so it resumes from the same point; the flag
            // keeps Pause from repeating each paused frame.
            if (ignitionSource != null && sequence.Phase == MileRo.Audio.SequencePhase.Ignition && !sourcePaused)
            {
                ignitionSource.Pause();
                sourcePaused = true;
            }
            return;
        }

        if (sourcePaused)
        {
            if (ignitionSource != null) ignitionSource.UnPause();
            sourcePaused = false;
        }

        // Engine off or flamed out: going back to Waiting makes the next ignition replay the clip.
        if (!engine.EngineIgnited || engine.flameout)
        {
            StopIgnition();
            SetLoop(0f);
            sequence.Reset();
            return;
        }

        float throttle = Mathf.Clamp01(engine.currentThrottle);
        // A negative minimumThrottle acts as 0; throttle at or below it counts as closed.
        if (throttle <= Mathf.Max(0f, minimumThrottle))
        {
            StopIgnition();
            SetLoop(0f);
            sequence.ThrottleClosed();
            return;
        }

        if (sequence.Phase == MileRo.Audio.SequencePhase.Waiting)
        {
            if (ignitionSource == null || ignitionSource.clip == null)
            {
                sequence.Complete();
            }
            else
            {
                sequence.Begin();
                // Rewinds the clip so every ignition plays from the start.
                ignitionSource.time = 0f;
                AudioFX.SetSourceVolume(ignitionSource, Mathf.Max(0f, ignitionVolume), AudioFX.AudioChannel.Ship);
                ignitionSource.Play();
            }
        }

        float sourceTime = ignitionSource == null ? 0f : ignitionSource.time;
        float clipLength = ignitionSource != null && ignitionSource.clip != null
            ? ignitionSource.clip.length : 0f;
        bool sourcePlaying = ignitionSource != null && ignitionSource.isPlaying;
        // Sampled after Begin, so a clip started this frame already gives its first gains; this
        // call may also move the phase to Running.
        var gains = sequence.Sample(sourceTime, clipLength, crossfadeSeconds, sourcePlaying);

        if (ignitionSource != null)
            AudioFX.SetSourceVolume(ignitionSource, Mathf.Max(0f, ignitionVolume) * gains.Ignition,
                AudioFX.AudioChannel.Ship);

        // The loop scales with both throttle and crossfade: throttle 0.6 at t = 0.5 gives power
        // 0.3.
        SetLoop(throttle * gains.Running);
        // Once in Running the clip is no longer needed; stopping it repeats harmlessly each frame.
        if (sequence.Phase == MileRo.Audio.SequencePhase.Running) StopIgnition();
    }

    private void SetLoop(float power)
    {
        if (HighLogic.LoadedSceneIsFlight && part != null
            && !string.IsNullOrEmpty(loopEffectName))
            part.Effect(loopEffectName, Mathf.Clamp01(power), -1);
    }

    private void StopIgnition()
    {
        if (ignitionSource != null) ignitionSource.Stop();
        sourcePaused = false;
    }

    /// <summary>
    /// Shared by unload, deactivation, disable and destroy; it also drops any pause flag through
    /// StopIgnition.
    /// </summary>
    private void SuspendForUnload()
    {
        StopIgnition();
        SetLoop(0f);
        if (engine != null)
            sequence.Initialize(engine.EngineIgnited && !engine.flameout);
    }

    public override void OnInactive()
    {
        SuspendForUnload();
        base.OnInactive();
    }

    private void OnDisable()
    {
        SuspendForUnload();
    }

    private void OnDestroy()
    {
        SuspendForUnload();
        if (ignitionSource != null)
        {
            GameObject child = ignitionSource.gameObject;
            // The field is cleared before Destroy, so later calls that check it see no source.
            ignitionSource = null;
            Destroy(child);
        }
    }
}
