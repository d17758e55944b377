/*
 * Records a game session as a JSON array with one event per line in the persistent log folder. It
 * can also replay such a file as a list of entries stepped forwards or backwards, derive CSV
 * statistics from it, and gzip and upload finished files over FTP one at a time. A single
 * instance, obtained through GetInstance, holds the current mode, file name and stream. StartLog
 * opens a file as reader or writer and StopLog closes it, so the writer-side event methods only
 * write between those calls. While writing, a .lock file beside the log marks it as in progress;
 * upload state is static and shared with the completion callback.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.IO.Compression;
using System.Text;

public class LogControler
{
    /// <summary>
    /// One decoded line of a log file: the frame it was written at, its event and status, and the
    /// raw text of its data object, which the JsonTo helpers parse on demand.
    /// </summary>
    public class LogEntry
    {
        public int tick;
        public EventType eventType;
        public EventStatus status;
        /// <summary>
        /// Empty when the entry's data was null, because the data pattern in JsonToEntry only
        /// matches an object.
        /// </summary>
        public string data;
    };

    /// <summary>
    /// Name passed to StartLog. Its stem also names the lock, survey and statistics files, so
    /// StartLog must set it before SurveyToFile or GenerateStats run.
    /// </summary>
    private string filename;

    private StreamWriter writer = null;
    private StreamReader reader = null;

    /// <summary>
    /// Filled only by ReadFile in reader mode. Navigation and GenerateStats index into it and
    /// assume it holds at least one entry.
    /// </summary>
    private List<LogEntry> logEntries = null;
    /// <summary>
    /// Index of the entry GetNextEntry returns next. It may sit one past either end (-1 or Count),
    /// where reads return null.
    /// </summary>
    private int nextEntryId;
    /// <summary>
    /// Direction of travel: true steps the index up after each read, false steps it down.
    /// </summary>
    private bool forward;

    /// <summary>
    /// PENDING and DONE bracket operations that are logged as several entries, such as a tetromino
    /// followed by its cubes. FAIL arrives only through the status passed to Action.
    /// </summary>
    public enum EventStatus
    {
        DONE,
        PENDING,
        FAIL
    };

    /// <summary>
    /// Written and parsed by name. Renaming a member stops older logs from parsing in JsonToEntry,
    /// while the cast in Action depends on the numeric values.
    /// </summary>
    public enum EventType
    {
        DROP,
        DOWN,
        LEFT,
        RIGHT,
        CLOCK,
        COUNTER,
        FALL,
        PAUSE,
        RESUME,
        DESTROY_TETRO,
        DESTROY_CUBE,
        DESTROY_NEXT,
        DESTROY_LINE,
        DESTROY_GRID,
        STARTGAME,
        ENDGAME,
        RELEASE_TETRO,
        RELEASE_CUBE,
        CREATE_NEXT,
        LAUNCH,
        SCORE,
        GAMEOVER,
        MIDI,
        SOUNDFX,
        BPM,
        FPF,
        KEYPRESS,
        KEYRELEASE,
        BUTTONPRESS,
        BUTTONRELEASE,
        ASTEROID_EXPLOSION,
        ASTEROID_STATS
    };

    // READER when decoding frames from log file
    // WRITER when write in the log file
    public enum Mode
    {
        READER,
        WRITER,
        NONE
    }
    /// <summary>
    /// NONE means no stream is open; StopLog only closes streams for the other two values.
    /// </summary>
    private Mode mode = Mode.NONE;


    //MISE EN LIGNE

    string m_FtpHost = Environment.GetEnvironmentVariable("SONOTRIS_FTP_HOST") ?? "ftp://ftp.phpnet.org/";
    string m_FtpUsername = "loguser_upload";
    string m_FtpPassword = "<FTP_PASSWORD>";



    /// <summary>
    /// Created lazily by GetInstance, so the constructor's folder creation and crashed-log renaming
    /// run once, on first access.
    /// </summary>
    private static LogControler instance = null;
    
    private LogControler()
    {
        createLogDirectory();
        ManageCorruptedLogs ();
    }

    public static LogControler GetInstance()
    {
        if(instance == null)
        {
            instance = new LogControler();
        }
        return instance;
    }

    public void createLogDirectory()
    {
        // The trailing slash makes the folder itself the FileInfo's Directory; Create does nothing
        // if the folder already exists.
        FileInfo new_dir = new FileInfo(Application.persistentDataPath + "/SonoTrisLogs/");
        new_dir.Directory.Create();
    }

    /// <summary>
    /// A .lock exists only between StartLog in writer mode and StopLog. A lock that survives to
    /// this point with its .log beside it therefore marks a session that never closed: the log is
    /// renamed to .corrupted so it can still be uploaded, and the lock is removed. A lock with no
    /// matching .log is left in place.
    /// </summary>
    public void ManageCorruptedLogs ()
    {
        string[] lockfiles = GetFiles(".lock");
        foreach (string lockName in lockfiles) {
            string corruptedName = Application.persistentDataPath + "/SonoTrisLogs/" + Path.GetFileNameWithoutExtension (lockName) + ".corrupted";
            string fileName = Application.persistentDataPath + "/SonoTrisLogs/" + Path.GetFileNameWithoutExtension (lockName) + ".log";
            // The game crashed before, on the same level.
            if (File.Exists (fileName)) {           
                File.Move (fileName, corruptedName);
                File.Delete (lockName);
            }
        }
    }

    void OnDestroy()
    {
        StopLog();
    }

    /// <summary>
    /// Builds a log name from a hash of the device identifier, a per-device game counter and the
    /// local time, then stores the counter plus one for the next call. With counter 4, stage 2 and
    /// time 14:05:09, the name is hash-4__&lt;yyyy-MM-dd&gt;_14h05m09s_stage2.log.
    /// </summary>
    public string GetNewLogName (int stage)
    {
        int gameId = 0;
        try {
            // A missing counter file, an unreadable one or non-numeric contents all fall back to
            // 0.
            gameId = int.Parse(File.ReadAllText (Application.persistentDataPath + "/Data/gameId.txt"));
        } catch {
            // First log creation on this device
            gameId = 0;
        }

        System.DateTime now = System.DateTime.Now;
        string name =  (uint)SystemInfo.deviceUniqueIdentifier.GetHashCode() + "-"
                     + gameId + "__"
                     + now.ToString("yyyy-MM-dd_HH") + "h"
                     + now.ToString("mm") + "m"
                     + now.ToString("ss") + "s"
                     + "_stage" + stage
                     + ".log";

        // Saving the incremented counter is separate from reading it, so a failure here only logs
        // and the same id comes back on the next call.
        FileInfo idFile = new FileInfo (Application.persistentDataPath + "/Data/gameId.txt");
        try {
            gameId++;
            idFile.Directory.Create();
            System.IO.File.WriteAllText(idFile.FullName, gameId.ToString());
        } catch (System.Exception e) {
            Debug.Log ("Can not create file " + idFile.FullName);
            Debug.Log (e.ToString ());
        }

        return name;
    }

    /// <summary>
    /// Any open stream is closed first, so a previous writer gets its ENDGAME entry and closing
    /// bracket. In reader mode fname is a full path and the whole file is parsed at once. In writer
    /// mode fname is a bare name inside the log folder and the file is opened for append.
    /// </summary>
    public void StartLog(string fname, Mode m)
    {
        StopLog ();
        filename = fname;
        mode = m;
        try
        {
            if (mode == Mode.READER) {
                reader = new StreamReader(filename);
                ReadFile ();
            } else {
                // The lock is created before the log is opened, so a crash at any later point is
                // seen by ManageCorruptedLogs.
                File.Create (Application.persistentDataPath + "/SonoTrisLogs/" + Path.GetFileNameWithoutExtension (fname) + ".lock").Close();
                writer = new StreamWriter(Application.persistentDataPath + "/SonoTrisLogs/" + fname, true);
                // Opens the JSON array; the first entry is then written on the same line as this
                // bracket.
                writer.Write("[");
            }
        }
        catch (Exception e)
        {
            Debug.Log ("Can not open/create file " + fname);
            Debug.Log (e.ToString ());
            // what was opened is closed here, as StopLog would have done
            if (reader != null) reader.Close ();
            mode = Mode.NONE;
        }
    }

    /// <summary>
    /// In writer mode the final ENDGAME entry is written without a trailing comma and followed by
    /// the closing bracket, which makes the file a complete JSON array. The lock is then removed,
    /// so the file becomes eligible for upload.
    /// </summary>
    public void StopLog()
    {
        if (mode == Mode.READER) {
            reader.Close ();
        } else if (mode == Mode.WRITER) {
            string json = EntryToJson (Time.frameCount, EventType.ENDGAME, EventStatus.DONE, null, true);
            WriteEntry (json);
            writer.Write ("]");
            writer.Close ();
            File.Delete (Application.persistentDataPath + "/SonoTrisLogs/" + Path.GetFileNameWithoutExtension (filename) + ".lock");
        }
        
        mode = Mode.NONE;
    }

    /// <summary>
    /// Starts an asynchronous FTP STOR of path to the configured host, under its file name. The
    /// outcome arrives later in UploadFileCallback, which works only on the static upload fields.
    /// </summary>
    private void UploadFile(string path) {
        Uri rightFileURI = new Uri(m_FtpHost + "/" + Path.GetFileName(path));
        UnityEngine.Debug.Log(path + " -----> " + rightFileURI);
        WebClient ftp = new WebClient(){ Credentials = new NetworkCredential(m_FtpUsername, m_FtpPassword) };
        ftp.UploadFileCompleted += new UploadFileCompletedEventHandler(UploadFileCallback);
        ftp.UploadFileAsync(rightFileURI, "STOR", path);
    }

    /// <summary>
    /// Reading e.Result throws when the upload failed or was cancelled, so that case lands in the
    /// catch. On success, both the original file and its .gz are deleted and pendingUpload is
    /// cleared, so ManageFilesToSend can pick the next file. On failure, pendingUpload stays set,
    /// which blocks new uploads until the retry delay has passed.
    /// </summary>
    static void UploadFileCallback(object sender, UploadFileCompletedEventArgs e) {

        try {
            string strResponse = Encoding.UTF8.GetString(e.Result);
            File.Delete (pendingUpload);

            FileInfo fi = new FileInfo (pendingUpload + ".gz");
            Debug.Log ("Size sending file = " + fi.Length);
            File.Delete (pendingUpload + ".gz");

            pendingUpload = null;
        }
        catch (Exception ex) {
            Debug.Log ("Fail to send log file");
            Debug.Log (ex);
            uploadFailure = true;
            uploadTimer = 0f;
        }
    }

    /// <summary>
    /// Writes a gzip copy of the text file at f + ".gz", replacing any earlier copy; exceptions are
    /// logged and not rethrown.
    /// </summary>
    public void Compress(string f) {
        try
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] data = encoding.GetBytes(File.ReadAllText(f));
            Debug.Log ("Size to compress = " + data.Length);
            // Both streams are disposed before the size is read, so the gzip trailer has been
            // flushed and the logged length is the final one.
            using (FileStream FSout = File.Create(f + ".gz"))
                using (GZipStream GZip = new GZipStream(FSout, CompressionMode.Compress))
                    GZip.Write(data, 0, data.Length);

            FileInfo fi = new FileInfo(f + ".gz");
            Debug.Log("Size compressed file = " + fi.Length);

        } catch (Exception ex) {Debug.LogException(ex);}
    }

    /// <summary>
    /// Path of the file being uploaded, without .gz. It is non-null while an upload is in flight,
    /// or after one has failed and is waiting for retry.
    /// </summary>
    private static string pendingUpload;
    private static bool uploadFailure = false;
    /// <summary>
    /// Seconds accumulated by ManageFilesToSend; reset to 0 on failure so the retry waits
    /// deltaTimeFailure from that moment.
    /// </summary>
    private static float uploadTimer = 0f;
    private const float deltaTimeFailure = 10f;

    /// <summary>
    /// Starts at most one upload per call, and only when none is pending. Groups are tried in the
    /// order .log, .gquest, .quest, .corrupted, and the next group is consulted only when the
    /// current one has no files at all. Within a group, the first file without a .lock is
    /// compressed and sent. After a failed upload, pendingUpload is cleared once the timer passes
    /// 10 seconds, and a later call picks a file again; the failed file was not deleted, so it is
    /// found again.
    /// </summary>
    public void ManageFilesToSend()
    {
        // wait for the first upload to finish correctly
        if (pendingUpload == null) {
            // first, the local file, which is the second part of the game played.
            string[] files = GetFiles (".log");
            // next, the game played online
            if (files.Length == 0) {
                files = GetFiles (".gquest");
            }
            // and the encoded file corrorresponding to the first part of the game played
            if (files.Length == 0) {
                files = GetFiles (".quest");
            }
            // and the corrupted file of a game that was interrupted by the player
            if (files.Length == 0) {
                files = GetFiles (".corrupted");
            }
            foreach (string f in files) {
                if (!File.Exists (Application.persistentDataPath + "/SonoTrisLogs/" + Path.GetFileNameWithoutExtension (f) + ".lock")) {
                    Compress(f);
                    pendingUpload = f;
                    UploadFile(pendingUpload + ".gz");
                    Debug.Log ("send file <" + pendingUpload + ".gz>");
                    break;
                }
            }
        } else {
            // if there was a failure, let give a chance after a certain amount of time
            if (uploadFailure && uploadTimer > deltaTimeFailure) {
                uploadFailure = false;
                pendingUpload = null;
            }
        }
        // Runs on every call, even while an upload is in flight; the callback's reset to 0 is what
        // makes it count from the last failure.
        uploadTimer += Time.deltaTime;
    }

    /// <summary>
    /// Writes survey data next to the current log, replacing any existing file: .gquest when first
    /// is true, .quest otherwise. Both take their stem from filename, so StartLog must have run
    /// first.
    /// </summary>
    public void SurveyToFile(string data, bool first = false)
    {
        string name;
        if (first) {
            name = Application.persistentDataPath + "/SonoTrisLogs/" + System.IO.Path.GetFileNameWithoutExtension (filename) + ".gquest";
        } else {
            name = Application.persistentDataPath + "/SonoTrisLogs/" + System.IO.Path.GetFileNameWithoutExtension (filename) + ".quest";
        }
        using (System.IO.StreamWriter file = System.IO.File.CreateText(name))
        {
            file.Write(data);
        }
    }

    /// <summary>
    /// Returns the full paths of files in the log folder whose names end with extension.
    /// </summary>
    public string[] GetFiles (string extension)
    {
        return Directory.GetFiles (Application.persistentDataPath + "/SonoTrisLogs/", "*" + extension);
    }

    /// <summary>
    /// Loads the open file into logEntries, one entry per line, stopping at end of file or at a
    /// line that is exactly "]". The opening "[" shares a line with the first entry, but the
    /// regexes in JsonToEntry match anywhere in a line, so it needs no stripping. A line that lacks
    /// the tick, event or status field throws out of JsonToEntry.
    /// </summary>
    public void ReadFile()
    {
        if (mode != Mode.READER) {
            return;
        }
        // Creation of the list
        logEntries = new List<LogEntry>();
        string entry;
        while((entry = reader.ReadLine()) != null && entry != "]")
        {
            LogEntry le = new LogEntry();
            JsonToEntry(entry, out le.tick, out le.eventType, out le.status, out le.data);
            logEntries.Add(le);
        }

        // Leaves the cursor before the first entry. On an empty file, GetLogEntry(0) returns null
        // and reading its tick throws, which the catch in StartLog turns into mode NONE.
        GotoFirstEntry();
    }

    /// <summary>
    /// Returns null rather than throwing for any index outside the list, which is how navigation
    /// detects either end.
    /// </summary>
    public LogEntry GetLogEntry(int id)
    {
        if (id < logEntries.Count && id >= 0) {
          return logEntries[id];  
        }
        return null;
    }

    /// <summary>
    /// Returns the entry at the cursor and moves the cursor one step in the current direction. At
    /// either end it returns null and leaves the cursor where it is.
    /// </summary>
    public LogEntry GetNextEntry()
    {
        LogEntry le = GetLogEntry(nextEntryId);
        // for the decoding of all the game, we inc/dec if the entry exists
        if(le != null)
        {
            nextEntryId += forward ? 1 : -1;
        }
        return le;
    }

    /// <summary>
    /// Places the cursor one past the last entry while facing forward, so GetNextEntry returns null
    /// until SetForward(false) brings it back to Count - 1. Returns the tick of the last entry, and
    /// throws on an empty list.
    /// </summary>
    public int GotoLastEntry()
    {
        nextEntryId = logEntries.Count;
        forward = true;
        return GetLogEntry(logEntries.Count - 1).tick;
    }

    /// <summary>
    /// Mirror of GotoLastEntry: the cursor is at -1 facing backward, so SetForward(true) is needed
    /// before the first read, which then returns entry 0.
    /// </summary>
    public int GotoFirstEntry()
    {
        nextEntryId = -1;
        forward = false;
        return GetLogEntry(0).tick;
    }

    /// <summary>
    /// Peeks at the tick of the entry GetNextEntry would return, without moving the cursor; returns
    /// -1 when there is none.
    /// </summary>
    public int GetNextEntryFrame()
    {
        LogEntry le = GetLogEntry(nextEntryId);
        if(le == null)
        {
            return -1;
        }
        return le.tick;
    }

    /// <summary>
    /// Reversing direction shifts the cursor by one, so the next read returns the entry last read
    /// in the old direction. Example: going forward, entry 5 was read and the cursor is at 6;
    /// SetForward(false) moves it to 5, so entry 5 is returned again, then 4.
    /// </summary>
    public void SetForward(bool f)
    {
        if(forward != f)
        {
            //setting is opposite to the current way, let's inc/dec the next event
            nextEntryId += (forward ? -1 : 1);
        }
        // switch the way in all the cases
        forward = f;
    }

    /// <summary>
    /// Pulls each field out with its own regex rather than a JSON parser. The tick must be a
    /// non-negative integer, and event and status must be names of their enums. Data is the object
    /// between "data": and the entry's last closing brace, matched greedily so nested objects stay
    /// whole. A null data field does not match and yields an empty string.
    /// </summary>
    public void JsonToEntry(string entry, out int tick, out EventType eType, out EventStatus status, out string data)
    {
        Match match;
        
        match = Regex.Match(entry, "\"currentTick\":(\\d+)");
        tick = System.Convert.ToInt32(match.Groups[1].Value);
        
        match = Regex.Match(entry, "\"event\":\"(\\w+)\"");
        eType = (EventType)Enum.Parse(typeof(EventType), match.Groups[1].Value);

        match = Regex.Match(entry, "\"status\":\"(\\w+)\"");
        status = (EventStatus)Enum.Parse(typeof(EventStatus), match.Groups[1].Value);

        match = Regex.Match(entry, "\"data\":(\\{.*\\})\\}");
        data = match.Groups[1].Value;
    }

    /// <summary>
    /// Takes the first "color" object, which holds no nested braces, and lets JsonUtility fill a
    /// Color from its r, g, b and a fields.
    /// </summary>
    public Color JsonToColor(string data)
    {
        Match match = Regex.Match(data, "\"color\":(\\{[^}]*\\})");
        return JsonUtility.FromJson<Color>(match.Groups[1].Value);
    }

    /// <summary>
    /// paramName picks which vector to read, such as pos or offset; only its first occurrence is
    /// used.
    /// </summary>
    public Vector3 JsonToVector3(string data, string paramName = "pos")
    {
        Match match = Regex.Match(data, "\"" + paramName + "\":(\\{[^}]*\\})");
        return JsonUtility.FromJson<Vector3>(match.Groups[1].Value);
    }

    public TetrisSoundControler.SoundFx JsonToSoundFx(string data)
    {
        Match match = Regex.Match(data, "\"fx\":\"(\\w+)\"");
        return (TetrisSoundControler.SoundFx)Enum.Parse(typeof(TetrisSoundControler.SoundFx), match.Groups[1].Value);
    }

    /// <summary>
    /// Only a run of word characters is captured, so a name is cut at its first other character; a
    /// missing field gives an empty string.
    /// </summary>
    public string JsonToName(string data, string paramName = "name")
    {
        Match match = Regex.Match(data, "\"" + paramName + "\":\"(\\w+)\"");
        return match.Groups[1].Value;
    }

    /// <summary>
    /// Throws when the field is missing or not a non-negative integer, since uint.Parse then
    /// receives an empty string.
    /// </summary>
    public uint JsonToUint (string data, string paramName)
    {
        return uint.Parse(Regex.Match(data, "\"" + paramName + "\":(\\d+)").Groups[1].Value);
    }

    /// <summary>
    /// Reads back the object written by DataToJson(AkMIDIEventCallbackInfo). The type name is
    /// parsed ignoring case, and each numeric field is narrowed to a byte, keeping its low 8 bits.
    /// </summary>
    public TetrisSoundControler.MidiEvent JsonToMidi (string data)
    {
        TetrisSoundControler.MidiEvent e = new TetrisSoundControler.MidiEvent ();
        e.type = (AkMIDIEventTypes)Enum.Parse(typeof(AkMIDIEventTypes), JsonToName(data, "type"), true);
        e.chan = (byte)JsonToUint (data, "chan");
        e.onOffNote = (byte)JsonToUint (data, "onOffNote");
        e.velocity = (byte)JsonToUint (data, "velocity");
        return e;
    }

    // ---------------- WRITER -------------
    
    private void WriteEntry(string data)
    {
        // Every writer-side event method goes through here, so calls made while no log is open for
        // writing are dropped without error.
        if (mode == Mode.WRITER) {
            writer.WriteLine (data);
        }
    }

    /// <summary>
    /// Builds one log line. Every entry except the last carries a trailing comma, so the file as a
    /// whole is a JSON array; StopLog passes last for the closing ENDGAME entry. data must already
    /// be JSON object text, or null.
    /// </summary>
    private string EntryToJson(int tick, EventType eType, EventStatus status, string data = null, bool last = false)
    {
        string json = "{";
        // Add to the global JSON tick, event and status
        json += "\"currentTick\":" + tick + ", ";
        json += "\"event\":\"" + eType.ToString () + "\", ";
        json += "\"status\":\"" + status.ToString() + "\", ";
        // and data at the end
        json += "\"data\":";
        if (data == null) {
            json += "null";
        } else {
            json += data;
        }
        // close JSON
        json += "}";
        // add comma if not last
        if (!last) {
            json += ",";
        }
        return json;
    }

    /// <summary>
    /// Fragment helpers: each returns one "name":value pair without braces, for the DataToJson
    /// overloads to join.
    /// </summary>
    private string UintToJson(uint num, string paramName)
    {
        return "\"" + paramName + "\":" + num;
    }
    private string FloatToJson(float num, string paramName)
    {
        // Invariant culture keeps a dot as the decimal separator, which JSON needs whatever the
        // device locale.
        return "\"" + paramName + "\":" + num.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value is inserted without escaping, and JsonToName reads back only word characters.
    /// </summary>
    private string NameToJson(string name, string paramName = "name")
    {
        return "\"" + paramName + "\":\"" + name + "\"";
    }

    private string Vector3ToJson(Vector3 vec3, string paramName = "pos")
    {
        return "\"" + paramName + "\":" + JsonUtility.ToJson(vec3);
    }

    private string ColorToJson(Color color)
    {
        return "\"color\":" + JsonUtility.ToJson(color);
    }

    /// <summary>
    /// Session header written by StartGame: device hash, platform, screen size and density, local
    /// time and stage.
    /// </summary>
    private string DataToJson(uint id, string platform, uint width, uint height, uint dpi, uint year, uint month, uint day, uint hour, uint min, uint sec, uint stage)
    {
        return "{" + UintToJson(id, "UserId") + ", " 
            + NameToJson(platform, "platform") + ", "
            + UintToJson(width, "width") + ", "
            + UintToJson(height, "height") + ", "
            + UintToJson(dpi, "dpi") + ", "
            + UintToJson(year, "year") + ", "
            + UintToJson(month, "month") + ", "
            + UintToJson(day, "day") + ", "
            + UintToJson(hour, "hour") + ", "
            + UintToJson(min, "min") + ", "
            + UintToJson(sec, "sec") + ", "
            + UintToJson(stage, "stage") + "}";
    }

    private string DataToJson(Color color, Vector3 pos, string name)
    {
        return "{" + ColorToJson(color) + ", "
            + Vector3ToJson(pos, "pos") + ", "
            + NameToJson(name, "name") + "}";
    }

    private string DataToJson(string name, Vector3 pos)
    {
        return "{" + NameToJson(name, "name") + ", "
            + Vector3ToJson(pos, "pos") + "}";
    }

    private string DataToJson(Vector3 offset)
    {
        return "{" + Vector3ToJson(offset, "offset") + "}";
    }

    private string DataToJson(string name, string paramName = "name")
    {
        return "{" + NameToJson(name, paramName) + "}";
    }

    /// <summary>
    /// rotation is written as uint, so a negative value would appear wrapped, with -1 written as
    /// 4294967295.
    /// </summary>
    private string DataToJson(string name, int rotation)
    {
        return "{" + NameToJson(name, "name") + ", "
                   + UintToJson((uint)rotation, "rotation") + "}";
    }

    private string DataToJson(uint num, string paramName)
    {
        return "{" + UintToJson(num, paramName) + "}";
    }

    private string DataToJson(float num, string paramName)
    {
        return "{" + FloatToJson(num, paramName) + "}";
    }

    private string DataToJson(uint score, uint lines, uint level)
    {
        return "{" + UintToJson(score, "score")
            + ", " + UintToJson(lines, "lines")
            + ", " + UintToJson(level, "level") + "}";
    }

    /// <summary>
    /// The MIDI type is written by its enum name in quotes, so JsonToMidi can parse it back by
    /// name.
    /// </summary>
    private string DataToJson(AkMIDIEventCallbackInfo midiInfo)
    {
        return "{\"type\":\"" + midiInfo.byType 
            + "\", \"chan\":" + midiInfo.byChan 
            + ", \"onOffNote\":" + midiInfo.byOnOffNote 
            + ", \"velocity\":" + midiInfo.byVelocity + "}";
    }

    /// <summary>
    /// Per-asteroid record. Both floats are rounded to two decimals in invariant culture, so 0.4567
    /// is written as 0.46.
    /// </summary>
    private string DataToJson(int sample, float reactionTime, bool success,string state,string direction,float soundShift)
    {
        return "{\"sample\":" + sample   
            + ", \"reactionTime\":" + reactionTime.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ", \"success\":"+ (success ? "true" : "false") 
            + ", \"state\":\""+ state
            + "\", \"direction\":\"" + direction
            + "\", \"soundShift\":" + soundShift.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "}";
    }

    private string DataToJson(string etat, float average, float accuracy)
    {
        return "{\"state\":\"" + etat 
            + "\", \"average\":" + average.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ", \"accuracy\":" +accuracy.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "}";
    }

    /// <summary>
    /// Variant carrying a fixed error field instead of the success, state, direction and shift
    /// fields; sample is written as a quoted string here.
    /// </summary>
    private string DataToJsonErreur(int sample, float reactionTime)
    {    
        return "{\"sample\":\"" + sample
            + "\", \"reactionTime\":" + reactionTime.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ", \"error\": \"Temps de reaction qui ne peut être negatif !\"}";
    }

    public void StartGame(int stage)
    {
        // Same device hash as the prefix of names from GetNewLogName.
        uint identify = (uint)SystemInfo.deviceUniqueIdentifier.GetHashCode();
        DateTime date = System.DateTime.Now;
        string data = DataToJson(identify, Application.platform.ToString(), (uint)Screen.width, (uint)Screen.height, (uint)Screen.dpi, (uint)date.Year, (uint)date.Month, (uint)date.Day, (uint)date.Hour, (uint)date.Minute, (uint)date.Second, (uint)stage);
        string json = EntryToJson(Time.frameCount, EventType.STARTGAME, EventStatus.DONE, data);
        WriteEntry(json);
    }

    /// <summary>
    /// Uses the given frame instead of the current one, as StatAsteroid does, so these entries can
    /// carry an earlier tick than their neighbours in the file.
    /// </summary>
    public void StatAsteroidErreur(int frameAppear, int sample, float reactionTime)
    {
        string data = DataToJsonErreur(sample, reactionTime);
        string json = EntryToJson(frameAppear, EventType.ASTEROID_EXPLOSION, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void StatAsteroid(int frameAppear, int sample, float reactionTime, bool success, string state, string direction, float soundShift)
    {
        string data = DataToJson(sample, reactionTime, success,  state, direction, soundShift);
        string json = EntryToJson(frameAppear, EventType.ASTEROID_EXPLOSION, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void ComputeStatsAsteroid(string etat, float average, float accuracy)
    {
        string data= DataToJson(etat, average, accuracy);
        string json = EntryToJson(Time.frameCount, EventType.ASTEROID_STATS, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void MidiEvent(AkMIDIEventCallbackInfo midiInfo)
    {
        string data = DataToJson(midiInfo);
        string json = EntryToJson(Time.frameCount, EventType.MIDI, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void BpmChange(float bpm)
    {
        string data = DataToJson(bpm, "bpm");
        string json = EntryToJson(Time.frameCount, EventType.BPM, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void FpfChange(uint fpf)
    {
        string data = DataToJson(fpf, "fpf");
        string json = EntryToJson(Time.frameCount, EventType.FPF, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void SoundFxEvent(TetrisSoundControler.SoundFx fx)
    {
        string data = DataToJson(fx.ToString(), "fx");
        string json = EntryToJson(Time.frameCount, EventType.SOUNDFX, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void Create(string name)
    {
        string data = DataToJson(name, "name");
        string json = EntryToJson(Time.frameCount, EventType.CREATE_NEXT, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void Launch(Tetromino tetro)
    {
        string data = DataToJson(tetro.type.name, tetro.GetPosition());
        string json = EntryToJson(Time.frameCount, EventType.LAUNCH, EventStatus.DONE, data);
        WriteEntry(json);
    }

    /// <summary>
    /// The Move value is cast straight to EventType, so each Move must share its number with the
    /// event it is logged as.
    /// </summary>
    public void Action(GameControler.Move move, EventStatus es, Vector3 offset)
    {
        EventType eType = (EventType)move;

        string data = DataToJson(offset);
        string json = EntryToJson(Time.frameCount, eType, es, data);
        WriteEntry(json);
    }

    public void Score(uint score, uint lines, uint level, bool done)
    {
        string data = DataToJson(score, lines, level);
        // A score update that is not yet finished is logged as PENDING.
        string json = EntryToJson(Time.frameCount, EventType.SCORE, done ? EventStatus.DONE : EventStatus.PENDING , data);
        WriteEntry(json);
    }


    public void Key(KeyCode key, bool press)
    {
        string data = DataToJson(key.ToString(), "key");
        string json = EntryToJson(Time.frameCount, press ? EventType.KEYPRESS : EventType.KEYRELEASE, EventStatus.DONE, data);
        WriteEntry(json);
    }

    public void Button(GameControler.Move move, bool press)
    {
        string data = DataToJson(move.ToString(), "move");
        string json = EntryToJson(Time.frameCount, press ? EventType.BUTTONPRESS : EventType.BUTTONRELEASE, EventStatus.DONE, data);
        WriteEntry(json);
    }

    /// <summary>
    /// A release is logged like a destruction but with the RELEASE_TETRO and RELEASE_CUBE event
    /// types.
    /// </summary>
    public void ReleaseBlock(Tetromino tetromino)
    {
        DestroyBlock(tetromino, true);
    }

    /// <summary>
    /// Writes a PENDING entry, then one entry per cube, then a DONE entry with the same data.
    /// GenerateStats relies on this order: the cube entries come directly after the PENDING
    /// tetromino entry.
    /// </summary>
    public void DestroyBlock(Tetromino tetromino, bool release = false)
    {
        string data = DataToJson(tetromino.type.name, tetromino.rotation);
        EventType eType = release ? EventType.RELEASE_TETRO : EventType.DESTROY_TETRO;

        // Write the Destroy tetro pending
        string json = EntryToJson(Time.frameCount, eType, EventStatus.PENDING, data);
        WriteEntry(json);

        // Write events for each cube
        DestroyCubes(tetromino.cubes, release);
        
        // Write the Done status tetromino
        json = EntryToJson(Time.frameCount, eType, EventStatus.DONE, data);
        WriteEntry(json);
    }

    /// <summary>
    /// Empties the queue it is given, logging each announced tetromino with the same PENDING,
    /// cubes, DONE bracket as DestroyBlock.
    /// </summary>
    public void DestroyAnnounced(Queue<Tetromino> announced)
    {
        while (announced.Count > 0) {
            Tetromino tetromino = announced.Dequeue ();
            string data = DataToJson (tetromino.type.name, tetromino.rotation);
            string json = EntryToJson (Time.frameCount, EventType.DESTROY_NEXT, EventStatus.PENDING, data);
            WriteEntry (json);

            DestroyCubes(tetromino.cubes);
            
            json = EntryToJson (Time.frameCount, EventType.DESTROY_NEXT, EventStatus.DONE, data);
            WriteEntry (json);
        }
    }

    /// <summary>
    /// Only occupied cells are logged, column by column; the two bracket entries carry no data.
    /// </summary>
    public void DestroyGrid(GameObject[,] grid)
    {
        string json = EntryToJson (Time.frameCount, EventType.DESTROY_GRID, EventStatus.PENDING);
        WriteEntry (json);

        for (int x = 0; x < grid.GetLength(0); x ++) {
            for (int y = 0; y < grid.GetLength(1); y++) {
                if (grid[x,y] != null) {
                    DestroyCube (grid[x,y]);
                }
            }
        }
        
        json = EntryToJson (Time.frameCount, EventType.DESTROY_GRID, EventStatus.DONE);
        WriteEntry (json);
    }

    /// <summary>
    /// line is stored in the entries' data; GenerateStats reads it back from the DONE entry to
    /// shift its board model.
    /// </summary>
    public void DestroyLine(uint line, GameObject[] cubes)
    {
        string data = DataToJson (line, "line");
        string json = EntryToJson (Time.frameCount, EventType.DESTROY_LINE, EventStatus.PENDING, data);
        WriteEntry(json);

        DestroyCubes(cubes);
        
        json = EntryToJson (Time.frameCount, EventType.DESTROY_LINE, EventStatus.DONE, data);
        WriteEntry (json);
    }

    public void DestroyCubes(GameObject[] cubes, bool release = false)
    {
        // Cubes are logged from the last array element to the first.
        for (int i = cubes.Length - 1; i >= 0 ; i--) {
            DestroyCube(cubes[i], release);
        }
    }

    public void DestroyCube(GameObject cube, bool release = false)
    {
        EventType eType = release ? EventType.RELEASE_CUBE : EventType.DESTROY_CUBE;
        // Colour, position relative to the parent, and object name are recorded for each cube.
        string data = DataToJson (cube.GetComponent<SpriteRenderer> ().color, cube.transform.localPosition, cube.name);
        string json = EntryToJson (Time.frameCount, eType, EventStatus.DONE, data);
        WriteEntry (json);
    }

    public void Gameover()
    {
        string json = EntryToJson(Time.frameCount, EventType.GAMEOVER, EventStatus.DONE);
        WriteEntry(json);
    }

    /// <summary>
    /// Parses the entries already loaded by ReadFile and writes CSV files named after the log's
    /// stem into the persistent data folder, each starting with a header line. The placement,
    /// height and holes passes treat a RELEASE_TETRO PENDING entry as directly followed by its
    /// RELEASE_CUBE entries, as DestroyBlock writes them.
    /// </summary>
    public void GenerateStats()
    {
        // Open writers
        string fileName = System.IO.Path.GetFileNameWithoutExtension(filename);
        string path = Application.persistentDataPath;
        string statsScoreFilename = path + "/" + fileName + "_score_stats.csv";
        Debug.Log("Create <" + statsScoreFilename + "> file");
        StreamWriter statsScoreWriter = new StreamWriter(statsScoreFilename, false);
        statsScoreWriter.WriteLine ("frame,score,lines,level");

        foreach (LogEntry entry in logEntries)
        {
            if (entry.eventType == EventType.SCORE)
            {

                uint score = JsonToUint (entry.data, "score");
                uint lines = JsonToUint (entry.data, "lines");
                uint level = JsonToUint (entry.data, "level");
                statsScoreWriter.WriteLine(entry.tick + "," + score + "," + lines + "," + level);
            }
        }
        statsScoreWriter.Close();

        // Clicks number
        string statsClicksFilename = path + "/" + fileName + "_clics_stats.csv";
        Debug.Log ("Create <" + statsClicksFilename + "> file");
        StreamWriter statsClicksWriter = new StreamWriter(statsClicksFilename, false);
        statsClicksWriter.WriteLine ("frame,action,status,undone");

        // Close writers
        statsClicksWriter.Close();

        // APM number list of time
        string statsApmFilename = path + "/" + fileName + "_apm.csv";
        Debug.Log ("Create <" + statsApmFilename + "> file");
        StreamWriter statsApmWriter = new StreamWriter(statsApmFilename, false);
        statsApmWriter.WriteLine ("frame,apm");
        statsApmWriter.WriteLine (logEntries[0].tick + "," + 0);
        statsApmWriter.Close();

        // Columns of placement
        string statsColumnsFilename = path + "/" + fileName + "_col.csv";
        Debug.Log("Create <" + statsColumnsFilename + "> file");
        StreamWriter statsColumnsWriter = new StreamWriter(statsColumnsFilename, false);
        statsColumnsWriter.WriteLine("frame,columnsOfPlacement");
        // For each released tetromino, the distinct rounded x positions of its cubes are written
        // 1-based inside brackets, in set order. Cubes at x 3, 4, 4 and 5 give the values 4, 5 and
        // 6.
        for (int i = 0; i < logEntries.Count; i++)
        {
            if (logEntries[i].eventType == EventType.RELEASE_TETRO && logEntries[i].status == EventStatus.PENDING)
            {
                string line = logEntries[i].tick + ",[";
                HashSet<int> cols = new HashSet<int>();
                int j;
                for (j = i + 1; logEntries[j].eventType == EventType.RELEASE_CUBE; j++)
                {
                    Vector3 pos = JsonToVector3(logEntries[j].data, "pos");
                    cols.Add(Mathf.RoundToInt(pos.x));
                }
                bool firstCol = true;
                foreach (int col in cols)
                {
                    if (!firstCol)
                        line += ",";
                    else
                        firstCol = false;
                    line += (col + 1);
                }
                line += "]";
                statsColumnsWriter.WriteLine(line);
            }
        }
        statsColumnsWriter.Close();

        // Rows of placement
        string statsRowFilename = path + "/" + fileName + "_row.csv";
        Debug.Log("Create <" + statsRowFilename + "> file");
        StreamWriter statsRowWriter = new StreamWriter(statsRowFilename, false);
        statsRowWriter.WriteLine("frame,rowOfPlacement");
        // Row of placement is the lowest cube's y, 1-based: cubes at y 2, 2, 3 and 3 give 3.
        for (int i = 0; i < logEntries.Count; i++)
        {
            if (logEntries[i].eventType == EventType.RELEASE_TETRO && logEntries[i].status == EventStatus.PENDING)
            {
                int row = int.MaxValue;
                for (int j = i + 1; logEntries[j].eventType == EventType.RELEASE_CUBE; j++)
                {
                    Vector3 pos = JsonToVector3(logEntries[j].data, "pos");
                   
                    if (pos.y < row)
                    {
                        row = Mathf.RoundToInt(pos.y);
                    }
                }
                statsRowWriter.WriteLine(logEntries[i].tick + "," + (row + 1));
            }
        }
        statsRowWriter.Close();

        // Height stack
        string statsHeightFilename = path + "/" + fileName + "_height.csv";
        Debug.Log("Create <" + statsHeightFilename + "> file");
        StreamWriter statsHeightWriter = new StreamWriter(statsHeightFilename, false);
        statsHeightWriter.WriteLine("frame,maxHeight");
        // Tracks the highest occupied row seen so far, 0-based, starting at -1 for an empty board.
        // A release writes a line only when it raises that height, while each completed line clear
        // lowers it by one and always writes. Cubes up to y 5 on an empty board write 6, and a
        // following line clear writes 5.
        int currentMax = -1;
        for (int i = 0; i < logEntries.Count; i++)
        {
            if (logEntries[i].eventType == EventType.RELEASE_TETRO && logEntries[i].status == EventStatus.PENDING)
            {
                int max = -1;
                for (int j = i + 1; logEntries[j].eventType == EventType.RELEASE_CUBE; j++)
                {
                    Vector3 pos = JsonToVector3(logEntries[j].data, "pos");

                    if (pos.y > max)
                    {
                        max = Mathf.RoundToInt(pos.y);
                    }
                }
                if (max > currentMax)
                {
                    currentMax = max;
                    statsHeightWriter.WriteLine(logEntries[i].tick + "," + (currentMax + 1));
                }
            }
            else if (logEntries[i].eventType == EventType.DESTROY_LINE && logEntries[i].status == EventStatus.DONE) {
                currentMax--;
                statsHeightWriter.WriteLine(logEntries[i].tick + "," + (currentMax + 1));
            }
        }
        statsHeightWriter.Close();

        // Number of holes
        string statsHolesFilename = path + "/" + fileName + "_holes.csv";
        Debug.Log ("Create <" + statsHolesFilename + "> file");
        StreamWriter statsHolesWriter = new StreamWriter(statsHolesFilename, false);
        statsHolesWriter.WriteLine ("frame,holes");
        // Board model rebuilt from the log: released cubes set cells, and a completed line clear
        // copies each row above it down by one.
        int nbCol = Data.BoardWidth;
        int nbLines = Data.BoardHeight;
        bool[,] map = new bool[nbCol, nbLines];
        foreach (LogEntry entry in logEntries) {
            if (entry.eventType == EventType.RELEASE_CUBE) {
                Vector3 pos = JsonToVector3 (entry.data, "pos");
                map [Mathf.RoundToInt (pos.x), Mathf.RoundToInt (pos.y)] = true;
            }
            if (entry.eventType == EventType.DESTROY_LINE && entry.status == EventStatus.DONE) {
                uint line = JsonToUint (entry.data, "line");
                for (int y = (int)line + 1; y < nbLines; y++) {
                    for (int x = 0; x < nbCol; x++) {
                        map [x, y - 1] = map [x, y];
                    }
                }
            }
            
            if (entry.eventType == EventType.RELEASE_CUBE || (entry.eventType == EventType.DESTROY_LINE && entry.status == EventStatus.DONE)) {
                // Holes are counted per column as empty cells with a filled cell somewhere above
                // them: the run of empty cells is added each time a filled cell is reached, and a
                // run at the top is never added. A column filled only at y 1 and 3 gives 2 holes,
                // at y 0 and 2.
                int holesCount = 0;
                for (int x = 0; x < nbCol; x++) {
                    int holeSize = 0;
                    for (int y = 0; y < nbLines; y++) {
                        if (map [x, y]) {
                            holesCount += holeSize;
                            holeSize = 0;
                        } else {
                            holeSize++;
                        }
                    }
                }
                // A line is written after every released cube and every completed line clear, so
                // one tetromino adds one line per cube.
                statsHolesWriter.WriteLine (entry.tick + "," + holesCount);
            }
        }
        statsHolesWriter.Close();
    }
        

}
