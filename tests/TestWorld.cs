using System;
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

	// what the code prints through Debug while the action runs
	public static string Output(Action action) {
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(TextWriter.Synchronized(output));
		try {
			action();
		} finally {
			Console.SetOut(console);
		}
		return output.ToString();
	}
}
