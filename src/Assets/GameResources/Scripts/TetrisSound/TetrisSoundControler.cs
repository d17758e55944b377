/*
 * Wraps the Wwise sound engine: loads the bank, maps enum values to events set in the inspector,
 * and posts sound effects, logging each one. Playing music registers callbacks that log MIDI
 * events and raise a beat flag, which IsTimeToFall reads and clears, so each beat is reported
 * once. AskMidiEvent buffers replayed notes until a flush posts them all through the synth event.
 * The single instance is the scene component, found on first request.
 */
using UnityEngine;
using System;
using System.Collections.Generic; 

public class TetrisSoundControler : MonoBehaviour {
	//--- where are the wwise resources
	[Tooltip("Wwise soundbank")]  public AK.Wwise.Bank audioBank;

	//--- Music events with their associated Wwise events
	public enum MusicEv { PLAY, PAUSE, RESUME, STOP, SYNTH}
	[Tooltip("Wwise event to play the music")]   	public AK.Wwise.Event play;
	[Tooltip("Wwise event to stop the music")]   	public AK.Wwise.Event stop;
	[Tooltip("Wwise event to pause the music")] 	public AK.Wwise.Event pause;
	[Tooltip("Wwise event to resume the music")] 	public AK.Wwise.Event resume;
	[Tooltip("Wwise Synth Event (play one note with Wwise synth)")] 	public AK.Wwise.Event synth;
	/// <summary>
	/// Used by TriggerMusicEvent for every music event except PLAY.
	/// </summary>
	Dictionary<MusicEv, AK.Wwise.Event> MusicEvents;	

	//--- Sounds Fx Events
	public enum SoundFx {TOUCH, LINE1, LINE2, LINE3, LINE4, DROP, DOWN, GAMEOVER}
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event touch;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event line1;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event line2;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event line3;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event line4;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event drop;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event down;
	[Tooltip("Wwise Sound Fx Event")] 	public AK.Wwise.Event gameover;
	Dictionary<SoundFx, AK.Wwise.Event> SoundEffects;

	//--- MidiEvent data structure
	public class MidiEvent {
		public AkMIDIEventTypes type;
		public byte chan;
		public byte onOffNote;
		public byte velocity; 		
	}
	//--- MidiEvent 
	MidiEvent[] midiEvents;
	/// <summary>
	/// Number of buffered notes, which is also the next free slot.
	/// </summary>
	int midiEventId;

	//--- ONTHEBEAT (used as waiting state)
	[Tooltip("Wwise BPM RTPC name")] 	public string bpmRTPC = "BPM";
	/// <summary>
	/// Raised by the beat callback and cleared by IsTimeToFall.
	/// </summary>
	bool onTheBeat;

	//--- PRIVATE AND INIT	
	private TetrisSoundControler () {}
	private static TetrisSoundControler instance = null;
	/// <summary>
	/// Finds the component in the scene on first call and caches it.
	/// </summary>
	public static TetrisSoundControler GetInstance() {
		if (instance == null) { 
			instance =  FindObjectOfType<TetrisSoundControler>();
		}
		return instance;
	}
	/// <summary>
	/// Each SoundFx value gets its event here, so PlaySoundEffect finds a key for any of them; the
	/// note buffer starts with 10 slots.
	/// </summary>
	public void Awake() {
		audioBank.Load();
		SoundEffects = new Dictionary<SoundFx, AK.Wwise.Event>();
		SoundEffects.Add(SoundFx.TOUCH, touch);
		SoundEffects.Add(SoundFx.LINE1, line1);
		SoundEffects.Add(SoundFx.LINE2, line2);
		SoundEffects.Add(SoundFx.LINE3, line3);
		SoundEffects.Add(SoundFx.LINE4, line4);
		SoundEffects.Add(SoundFx.DOWN, down);
		SoundEffects.Add(SoundFx.DROP, drop);
		SoundEffects.Add(SoundFx.GAMEOVER, gameover);	

		MusicEvents = new Dictionary<MusicEv, AK.Wwise.Event>();
		MusicEvents.Add(MusicEv.PLAY, play);
		MusicEvents.Add(MusicEv.PAUSE, pause);
		MusicEvents.Add(MusicEv.RESUME, resume);
		MusicEvents.Add(MusicEv.STOP, stop);
		MusicEvents.Add(MusicEv.SYNTH, synth);

		//--- Init Midi Events 
		midiEvents = new MidiEvent[10];
		midiEventId = 0;	
	}
	public void OnDestroy() {
		audioBank.Unload();
	}

	//--------------------------------------------------
	//--- BPM
	public void SetBpm( float bpm) {
		AkSoundEngine.SetRTPCValue(bpmRTPC, bpm, gameObject);
	}
	public bool IsTimeToFall() {
		bool tmp = onTheBeat;
		onTheBeat = false;
		return tmp;
	}

	public void PlaySoundEffect(SoundFx fx) {
		// The leading slash makes Find look only for a root object; the effect is then logged.
		GameObject gameObj = GameObject.Find("/BackgroundAndSpeacker");
		SoundEffects[fx].Post(gameObj);		
		LogControler.GetInstance().SoundFxEvent(fx);
	}

	public void TriggerMusicEvent(MusicEv me) {
		if (me == MusicEv.PLAY) {
			// PLAY alone registers the MIDI and beat callbacks.
			play.Post(gameObject, (uint)(AkCallbackType.AK_MIDIEvent | AkCallbackType.AK_MusicSyncBeat), PlayEventCallback, null); // MIDI events and beat sync
		} else {
			MusicEvents[me].Post(gameObject);
		}
	}

	void PlayEventCallback(System.Object cookie, AkCallbackType type, AkCallbackInfo info) {
		if (type == AkCallbackType.AK_MIDIEvent) {
                    AkMIDIEventCallbackInfo midiInfo = info as AkMIDIEventCallbackInfo;
                    if (midiInfo != null)
                        LogControler.GetInstance().MidiEvent(midiInfo);
		}
		if (type == AkCallbackType.AK_MusicSyncBeat) {
			onTheBeat = true;
		}
	}

	public void AskMidiEvent(MidiEvent me, bool flush) {
		// A full buffer doubles in size, e.g. the 11th note grows it from 10 to 20.
		if (midiEventId >= midiEvents.Length) {
			MidiEvent[] tmp = new MidiEvent[midiEvents.Length*2];
			for (int i = 0; i < midiEvents.Length; i++)
				tmp[i] = midiEvents[i];
			midiEvents = tmp;
		}
		midiEvents[midiEventId++] = me;
		// Flushing posts all buffered notes with zero offset through the synth event, then empties
		// the buffer.
		if (flush) {
			AkMIDIPostArray array = new AkMIDIPostArray(midiEventId);
			for (int i=0; i < midiEventId; i++) {
				array[i] = new AkMIDIPost
				{
			  		byType   = midiEvents[i].type,
			   		byChan   = midiEvents[i].chan,
			   		byOnOffNote = midiEvents[i].onOffNote,
			   		byVelocity = midiEvents[i].velocity,
			   		uOffset  = 0  // sample-accurate timing offset. 0 for immediate post
				};
			}
			synth.PostMIDI(gameObject, array);
			midiEventId = 0;
		}
	}

	public void StopAllMidiEvents() {
		AkSoundEngine.StopMIDIOnEvent();
	}

}
