// Plays the game's part for NR_EngineAudioSequence over the stand-in in stubs/: one part on a vessel,
// driven by commands from standard input, one a line (see the README).
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

// Builds one part on a vessel carrying an NR_EngineAudioSequence module and applies each input
// line to it. After every applied line it prints the simulated flight time, the line, the state of
// the part's child source named NR_IgnitionAudio and the power of the module's loop effect. A line
// is either 'field = value', which sets a [KSPField] on the module by reflection, or a keyword
// command handled in Apply. Time passes only under 'run', which advances the audio clock and calls
// OnUpdate frame by frame.
CultureInfo invariant = CultureInfo.InvariantCulture;
var partObject = new GameObject("part");
Part part = partObject.AddComponent<Part>();
part.vessel = new Vessel();
var module = partObject.AddComponent<NR_EngineAudioSequence>();
module.part = part;
part.Modules.Add(module);
ModuleEnginesFX engine = null;
float flightTime = 0f;

string line;
while ((line = Console.ReadLine()) != null)
{
    // A null separator splits on whitespace and empty entries are dropped, so a blank line gives
    // no words and is skipped without output.
    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        Apply(words, line);
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
    {
        // A missing argument, an unparsable number or a refused command is reported here and
        // prints no status line; any other exception ends the program.
        Console.WriteLine($"skipped '{line}': {e.Message}");
        continue;
    }

    AudioSource source = part.transform.Find("NR_IgnitionAudio")?.gameObject.GetComponent<AudioSource>();
    // Stop rewinds a source, so one that is not playing but has moved on is paused.
    string ignition = source == null ? "none" : (source.isPlaying ? "playing" : source.time > 0f ? "paused" : "stopped")
        + $" volume {source.volume:0.00} time {source.time:0.00}";
    part.effectPower.TryGetValue(module.loopEffectName, out float loop);
    Console.WriteLine($"t {flightTime:0.00}  {line,-24} ignition {ignition}  loop {loop:0.00}");
}

void Apply(string[] words, string text)
{
    int equals = text.IndexOf('=');
    if (equals > 0)
    {
        // As KSP sets a [KSPField] from the part's MODULE node.
        FieldInfo field = typeof(NR_EngineAudioSequence).GetField(text.Substring(0, equals).Trim());
        if (field == null || !field.IsDefined(typeof(KSPField))) throw new InvalidOperationException("no such field");
        field.SetValue(module, Convert.ChangeType(text.Substring(equals + 1).Trim(), field.FieldType, invariant));
        return;
    }
    // Checked before the switch because a null engine would throw NullReferenceException, which
    // the loop does not catch.
    if (engine == null && Array.IndexOf(new[] { "ignite", "shutdown", "flameout", "throttle" }, words[0]) >= 0)
        throw new InvalidOperationException("no engine yet");
    switch (words[0])
    {
        case "clip":
            GameDatabase.Instance.audioClips[words[1]] = new AudioClip { length = float.Parse(words[2], invariant) };
            break;
        case "engine":
            // Each 'engine' adds another ModuleEnginesFX, and the engine commands act only on the
            // latest one; with no id given, its engineID is empty.
            engine = partObject.AddComponent<ModuleEnginesFX>();
            engine.part = part;
            engine.engineID = words.Length > 1 ? words[1] : string.Empty;
            part.Modules.Add(engine);
            break;
        case "start":
            HighLogic.LoadedSceneIsFlight = true;
            module.OnStart(PartModule.StartState.Flying);
            module.OnStartFinished(PartModule.StartState.Flying);
            break;
        case "ignite":
            engine.EngineIgnited = true;
            engine.flameout = false;
            break;
        case "shutdown": engine.EngineIgnited = false; break;
        case "flameout": engine.flameout = true; break;
        case "throttle": engine.currentThrottle = float.Parse(words[1], invariant); break;
        case "run":
            // Seconds become 0.02 s frames, rounded to even: 'run 0.5' is 25 frames, while 'run
            // 0.01' rounds 0.5 down to 0 and runs nothing.
            for (int frames = (int)Math.Round(float.Parse(words[1], invariant) / 0.02f); frames > 0; frames--)
            {
                AudioSource.AdvanceAll(0.02f);
                flightTime += 0.02f;
                module.OnUpdate();
            }
            break;
        case "pause": case "resume": FlightDriver.Pause = words[0] == "pause"; break;
        case "pack": case "unpack": part.vessel.packed = words[0] == "pack"; break;
        case "inactive": module.OnInactive(); break;
        // This runs OnDisable and OnDestroy at once and detaches the part's children, so the
        // status line that follows already shows no ignition source.
        case "destroy": UnityEngine.Object.Destroy(partObject); break;
        default: throw new InvalidOperationException("unknown command");
    }
}
