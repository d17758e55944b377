using System;
using System.Linq;
using Xunit;

public class SoundTests {
	LogControler log = LogControler.GetInstance();

	[Fact]
	public void TheMusicFallsOnTheBeatAndItsMidiNotesAreLogged() {
		TestWorld.NewDataPath();
		AkSoundEngine.record.Clear();
		ReplayScene scene = new ReplayScene();
		TetrisSoundControler sound = TetrisSoundControler.GetInstance();
		string name = log.GetNewLogName(0);
		log.StartLog(name, LogControler.Mode.WRITER);
		foreach (TetrisSoundControler.MusicEv me in Enum.GetValues<TetrisSoundControler.MusicEv>()) {
			sound.TriggerMusicEvent(me);
		}
		Assert.False(sound.IsTimeToFall());
		AkSoundEngine.Deliver(AkCallbackType.AK_MusicSyncBeat, new AkCallbackInfo());
		Assert.True(sound.IsTimeToFall());
		Assert.False(sound.IsTimeToFall());
		AkSoundEngine.Deliver(AkCallbackType.AK_MIDIEvent, new AkMIDIEventCallbackInfo { byType = AkMIDIEventTypes.NOTE_ON, byChan = 2, byOnOffNote = 64, byVelocity = 100 });
		log.StopLog();
		scene.Destroy();

		Assert.Equal(new[] { "LoadBank SonoTris", "Post play on TetrisSoundControler", "Post pause on TetrisSoundControler", "Post resume on TetrisSoundControler",
			"Post stop on TetrisSoundControler", "Post synth on TetrisSoundControler", "UnloadBank SonoTris" }, AkSoundEngine.record);
		LogControler.LogEntry midi = TestWorld.ReadLog(name).Single(e => e.eventType == LogControler.EventType.MIDI);
		TetrisSoundControler.MidiEvent note = log.JsonToMidi(midi.data);
		Assert.Equal((AkMIDIEventTypes.NOTE_ON, 2, 64, 100), (note.type, note.chan, note.onOffNote, note.velocity));
	}

	[Fact]
	public void EffectsArePostedAndLoggedAndNotesFlushedToTheSynth() {
		TestWorld.NewDataPath();
		ReplayScene scene = new ReplayScene();
		TetrisSoundControler sound = TetrisSoundControler.GetInstance();
		string name = log.GetNewLogName(0);
		log.StartLog(name, LogControler.Mode.WRITER);
		AkSoundEngine.record.Clear();
		sound.PlaySoundEffect(TetrisSoundControler.SoundFx.DROP);
		sound.SetBpm(120);
		for (int i = 0; i < 12; i++) {
			sound.AskMidiEvent(new TetrisSoundControler.MidiEvent { type = AkMIDIEventTypes.NOTE_ON, chan = 1, onOffNote = (byte)(60 + i), velocity = 80 }, i == 11);
		}
		sound.StopAllMidiEvents();
		log.StopLog();
		scene.Destroy();

		string notes = string.Join(" ", Enumerable.Range(60, 12).Select(n => "NOTE_ON:1:" + n + ":80"));
		Assert.Equal(new[] { "Post drop on BackgroundAndSpeacker", "RTPC BPM=120 on TetrisSoundControler", "PostMIDI synth on TetrisSoundControler " + notes,
			"StopMIDIOnEvent", "UnloadBank SonoTris" }, AkSoundEngine.record);
		LogControler.LogEntry fx = TestWorld.ReadLog(name).Single(e => e.eventType == LogControler.EventType.SOUNDFX);
		Assert.Equal(TetrisSoundControler.SoundFx.DROP, log.JsonToSoundFx(fx.data));
	}
}
