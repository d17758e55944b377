using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// the code is full of singletons: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestWorld {
	// the FTP server of the tests, when one runs, listens on this port of this machine
	public static int ftpPort;

	[ModuleInitializer]
	internal static void Init() {
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		ftpPort = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		Environment.SetEnvironmentVariable("SONOTRIS_FTP_HOST", "ftp://127.0.0.1:" + ftpPort);
		NewDataPath();
	}

	// a persistentDataPath of the test's own, with its log folder
	public static string NewDataPath() {
		Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "sonotris-tests", Guid.NewGuid().ToString("N"));
		LogControler.GetInstance().createLogDirectory();
		return Application.persistentDataPath;
	}

	// the entries of a log of the log folder, read by LogControler as a replay does
	public static List<LogControler.LogEntry> ReadLog(string name) {
		LogControler log = LogControler.GetInstance();
		log.StartLog(Path.Combine(Application.persistentDataPath, "SonoTrisLogs", name), LogControler.Mode.READER);
		log.SetForward(true);
		List<LogControler.LogEntry> entries = new List<LogControler.LogEntry>();
		for (LogControler.LogEntry e = log.GetNextEntry(); e != null; e = log.GetNextEntry()) {
			entries.Add(e);
		}
		return entries;
	}

	// captures what the code prints through Debug, from any thread, until disposed
	public sealed class Capture : IDisposable {
		readonly TextWriter console = Console.Out;
		readonly StringWriter output = new StringWriter();
		readonly TextWriter sync;

		public Capture() {
			sync = TextWriter.Synchronized(output);
			Console.SetOut(sync);
		}
		public string Text { get { lock (sync) return output.ToString(); } }
		public void Dispose() { Console.SetOut(console); }
	}
}
