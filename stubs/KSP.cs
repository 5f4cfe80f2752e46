// Stand-in for Kerbal Space Program: what src/FenneZa.cs calls and a host needs to drive it.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class KSPField : Attribute
{
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None, Flying }

    public Part part;
    public Vessel vessel => part?.vessel;

    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnUpdate() { }
    public virtual void OnInactive() { }
}

public class Part : MonoBehaviour
{
    public readonly List<PartModule> Modules = new List<PartModule>();
    public Vessel vessel;
    // The last power given to each effect, for the host to read.
    public readonly Dictionary<string, float> effectPower = new Dictionary<string, float>();

    public void Effect(string effectName, float power, int transformIndex) => effectPower[effectName] = power;
}

public class Vessel
{
    public bool packed;
}

public class ModuleEnginesFX : PartModule
{
    public string engineID = string.Empty;
    public bool EngineIgnited, flameout;
    public float currentThrottle;
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class FlightDriver
{
    public static bool Pause;
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    // The clips the host loaded, by url.
    public readonly Dictionary<string, AudioClip> audioClips = new Dictionary<string, AudioClip>();

    public AudioClip GetAudioClip(string url) => audioClips.TryGetValue(url, out AudioClip clip) ? clip : null;
}

public static class AudioFX
{
    public enum AudioChannel { Ship }

    // Every channel is at full volume here.
    public static void SetSourceVolume(AudioSource source, float volume, AudioChannel channel) => source.volume = volume;
}
