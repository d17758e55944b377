// Stand-in for the Wwise sound engine and its Unity integration (AK.Wwise.Bank, AK.Wwise.Event,
// AkSoundEngine, the MIDI and callback types): nothing is heard. It keeps a record of what it is
// asked, one line a call, that a caller reads back from AkSoundEngine.record, and keeps the
// callback given with a Post, so that a caller can deliver a beat or a MIDI event with
// AkSoundEngine.Deliver, only of the kinds that the Post's flags asked for.
using System.Collections.Generic;
using UnityEngine;

public enum AkCallbackType {
	AK_MusicSyncBeat = 0x100,
	AK_MIDIEvent = 0x10000
}

public enum AkMIDIEventTypes {
	NOTE_OFF = 0x80,
	NOTE_ON = 0x90
}

public delegate void AkEventCallback(object cookie, AkCallbackType type, AkCallbackInfo info);

public class AkCallbackInfo {}

public class AkMIDIEventCallbackInfo : AkCallbackInfo {
	public AkMIDIEventTypes byType;
	public byte byChan;
	public byte byOnOffNote;
	public byte byVelocity;
}

public class AkMIDIPost {
	public AkMIDIEventTypes byType;
	public byte byChan;
	public byte byOnOffNote;
	public byte byVelocity;
	public ulong uOffset;
}

public class AkMIDIPostArray {
	internal readonly AkMIDIPost[] posts;
	public AkMIDIPostArray(int size) { posts = new AkMIDIPost[size]; }
	public AkMIDIPost this[int i] {
		get { return posts[i]; }
		set { posts[i] = value; }
	}
}

public static class AkSoundEngine {
	public static readonly List<string> record = new List<string>();
	static readonly List<(uint flags, AkEventCallback callback, object cookie)> callbacks = new List<(uint, AkEventCallback, object)>();

	public static void SetRTPCValue(string name, float value, GameObject go) {
		record.Add("RTPC " + name + "=" + value + " on " + go.name);
	}
	public static void StopMIDIOnEvent() {
		record.Add("StopMIDIOnEvent");
	}
	internal static void Keep(uint flags, AkEventCallback callback, object cookie) {
		callbacks.Add((flags, callback, cookie));
	}
	// what the music would call back: to each Post whose flags asked for that type
	public static void Deliver(AkCallbackType type, AkCallbackInfo info) {
		foreach (var c in callbacks.ToArray()) {
			if ((c.flags & (uint)type) != 0) c.callback(c.cookie, type, info);
		}
	}
}

namespace AK.Wwise {
	public class Bank {
		public string name;
		public void Load() { AkSoundEngine.record.Add("LoadBank " + name); }
		public void Unload() { AkSoundEngine.record.Add("UnloadBank " + name); }
	}

	public class Event {
		public string name;
		public void Post(GameObject go) {
			AkSoundEngine.record.Add("Post " + name + " on " + go.name);
		}
		public void Post(GameObject go, uint flags, AkEventCallback callback, object cookie) {
			Post(go);
			AkSoundEngine.Keep(flags, callback, cookie);
		}
		// one line for the whole array: type:chan:note:velocity of each post
		public void PostMIDI(GameObject go, AkMIDIPostArray array) {
			List<string> notes = new List<string>();
			foreach (AkMIDIPost p in array.posts) {
				notes.Add(p.byType + ":" + p.byChan + ":" + p.byOnOffNote + ":" + p.byVelocity);
			}
			AkSoundEngine.record.Add("PostMIDI " + name + " on " + go.name + " " + string.Join(" ", notes));
		}
	}
}
