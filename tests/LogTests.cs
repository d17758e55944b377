using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using Xunit;

public class LogTests : IDisposable {
	LogControler log = LogControler.GetInstance();
	string logs = Path.Combine(TestWorld.NewDataPath(), "SonoTrisLogs");
	GameObject application = new GameObject("ApplicationControler");

	public LogTests() { application.AddComponent<ApplicationControler>(); }
	public void Dispose() { UnityEngine.Object.Destroy(application); }

	[Fact]
	public void GetNewLogNameCountsTheGames() {
		Assert.Contains("-0__", log.GetNewLogName(2));
		string second = log.GetNewLogName(2);
		Assert.Contains("-1__", second);
		Assert.EndsWith("_stage2.log", second);
		Assert.Equal("2", File.ReadAllText(Path.Combine(Application.persistentDataPath, "Data", "gameId.txt")));
	}

	[Fact]
	public void AGameIsWrittenAsAJsonArrayAndReadBack() {
		string first = log.GetNewLogName(0);
		string second = log.GetNewLogName(0);
		Time.frameCount = 7;
		log.StartLog(first, LogControler.Mode.WRITER);
		log.StartGame(0);
		log.Action(GameControler.Move.LEFT, LogControler.EventStatus.DONE, new Vector3(-1, 0, 0));
		log.Score(40, 1, 0, false);
		log.StatAsteroid(7, 3, 0.5f, true, "hit", "left", 0f);
		CultureInfo culture = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
		log.BpmChange(120.5f);
		CultureInfo.CurrentCulture = culture;
		//starting a log closes the one open
		log.StartLog(second, LogControler.Mode.WRITER);
		log.StopLog();
		Assert.Empty(Directory.GetFiles(logs, "*.lock"));

		string[] events = { "STARTGAME", "LEFT", "SCORE", "ASTEROID_EXPLOSION", "BPM", "ENDGAME" };
		using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(Path.Combine(logs, first)))) {
			Assert.Equal(events, json.RootElement.EnumerateArray().Select(e => e.GetProperty("event").GetString()));
		}
		List<LogControler.LogEntry> entries = TestWorld.ReadLog(first);
		Assert.Equal(events, entries.Select(e => e.eventType.ToString()));
		Assert.All(entries, e => Assert.Equal(7, e.tick));
		Assert.Equal(new Vector3(-1, 0, 0), log.JsonToVector3(entries[1].data, "offset"));
		Assert.Equal(LogControler.EventStatus.PENDING, entries[2].status);
		Assert.Equal(40u, log.JsonToUint(entries[2].data, "score"));

		//a log that can't be created leaves nothing open to write to or close
		log.StartLog(Path.Combine("missing", second), LogControler.Mode.WRITER);
		log.StopLog();
	}

	[Fact]
	public void ALogLeftLockedIsRenamedCorrupted() {
		File.WriteAllText(Path.Combine(logs, "crashed.log"), "[");
		File.WriteAllText(Path.Combine(logs, "crashed.lock"), "");
		log.ManageCorruptedLogs();
		Assert.Equal(new[] { Path.Combine(logs, "crashed.corrupted") }, Directory.GetFiles(logs));
	}

	[Fact]
	public void SurveyAnswersAreSavedBesideTheLog() {
		string name = log.GetNewLogName(0);
		log.StartLog(name, LogControler.Mode.WRITER);
		log.SurveyToFile("online", true);
		log.SurveyToFile("local");
		log.StopLog();
		string stem = Path.Combine(logs, Path.GetFileNameWithoutExtension(name));
		Assert.Equal("online", File.ReadAllText(stem + ".gquest"));
		Assert.Equal("local", File.ReadAllText(stem + ".quest"));
	}

	// frames of a second, each 50 ms
	void Frames(int count) {
		Time.deltaTime = 1f;
		for (int i = 0; i < count; i++) {
			application.SendMessage("Update");
			Thread.Sleep(50);
		}
	}

	[Fact]
	public void AFinishedLogIsUploadedCompressedThenDeleted() {
		string served = Directory.CreateTempSubdirectory().FullName;
		ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
		foreach (string arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", TestWorld.ftpPort.ToString(), "-w", "-d", served, "-u", "loguser_upload", "-P", "<FTP_PASSWORD>" }) {
			start.ArgumentList.Add(arg);
		}
		using (Process server = Process.Start(start)) {
			try {
				for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
				string file = Path.Combine(logs, "game.log");
				string text = "[{\"currentTick\":1, \"event\":\"ENDGAME\", \"status\":\"DONE\", \"data\":null}]";
				File.WriteAllText(file, text);
				for (int i = 0; i < 400 && (File.Exists(file) || File.Exists(file + ".gz")); i++) Frames(1);
				Assert.Empty(Directory.GetFiles(logs));
				using (GZipStream gz = new GZipStream(File.OpenRead(Path.Combine(served, "game.log.gz")), CompressionMode.Decompress)) {
					Assert.Equal(text, new StreamReader(gz).ReadToEnd());
				}
			} finally {
				server.Kill();
			}
		}
	}
	static bool Listening() {
		try {
			using (TcpClient client = new TcpClient("127.0.0.1", TestWorld.ftpPort)) return true;
		} catch (SocketException) {
			return false;
		}
	}

	[Fact]
	public void WithNoServerTheLogStaysAndIsTriedAgainAfterTenSeconds() {
		string file = Path.Combine(logs, "game.log");
		File.WriteAllText(file, "[]");
		string sent = "send file <" + file + ".gz>";
		using (TestWorld.Capture output = new TestWorld.Capture()) {
			for (int i = 0; i < 400 && !output.Text.Contains("Fail to send log file"); i++) Frames(1);
			Assert.Contains(sent, output.Text);
			Thread.Sleep(100);
			Frames(10);
			Assert.Single(output.Text.Split('\n'), line => line == sent);
			Frames(3);
			Assert.Equal(2, output.Text.Split('\n').Count(line => line == sent));
		}
		Assert.True(File.Exists(file));
	}
}
