using System;
using System.IO;
using UnityEngine;
using Xunit;

public class HostTests {
	[Fact]
	public void TheHostReplaysTheSampleLogFromTheUsersCommands() {
		TestWorld.NewDataPath();
		TextReader input = Console.In;
		Console.SetIn(new StringReader("forward\nrun 61\nbogus\nrun 100\nstats\n"));
		string output;
		try {
			using (TestWorld.Capture capture = new TestWorld.Capture()) {
				Assert.Equal(0, Program.Main(new[] { Path.Combine(AppContext.BaseDirectory, "examples", "sample.log") }));
				output = capture.Text;
			}
		} finally {
			Console.SetIn(input);
		}
		Assert.Contains("menu: ASTEROID TETRIS\n", output);
		Assert.Contains("file: sample  frame: 62  event: RIGHT (done)\n", output);
		Assert.Contains("\n....J.....\n....JJJ...\n..........\n", output);
		Assert.Contains("\nIIII......\nunknown command: bogus\n", output);
		Assert.Contains("event: *** REPLAY OVER ! ***\nScore 100 Lines 1 Level 0\n", output);
		Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "sample_score_stats.csv")));
	}
}
