/*
 * Runs the built Play example as its own dotnet process with demo flags and a fresh data
 * directory, then checks what it left behind. After the exit code and the output are checked, the
 * test reads the log, the stills and the frame folder from the capture directory, then parses
 * state.json and ties it back to the log's last line.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>The recorder: the built start example runs a -demoScene tour as its own process, to Application.Quit.</summary>
    [Collection("Game")]
    public class DemoTests
    {
        [Fact]
        public void TheStationsTourWritesItsLogStillsAndState()
        {
            string data = Playing.NewDataDir(), outDir = Path.Combine(data, "out");
            string dll = Path.Combine(OnlineServer.Repo, "examples/Play/bin/Debug/net10.0/Play.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{dll}\" -rallefenDemo -demoScene stations -captureDir \"{outDir}\" --frames 200000")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // The child gets the fresh directory through RALLEFEN_DATA.
            start.Environment["RALLEFEN_DATA"] = data;
            string shown;
            using (Process p = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read to its end, so a full pipe
                // on either side cannot stall the child.
                Task<string> errors = p.StandardError.ReadToEndAsync();
                shown = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // On failure the message carries both streams.
                Assert.True(p.ExitCode == 0, errors.Result + shown);
            }
            Assert.DoesNotContain("Exception", shown);

            // The tour quit by itself, after its last line: "end: frames N, known recipes K".
            string[] log = File.ReadAllLines(Path.Combine(outDir, "demo-log.txt"));
            Assert.StartsWith("[RallefenDemo] quality ", log[0]);
            Assert.StartsWith("00000 stations: ", log[1]);
            string end = log.Last();
            Assert.Contains(" end: frames ", end);

            foreach (string still in new[] { "17-casa-con-estaciones", "18-reciclador", "22-expedicion-plan", "24-expedicion-vuelta", "26-tier3-constructor" })
            {
                byte[] jpg = File.ReadAllBytes(Path.Combine(outDir, still + ".jpg"));
                // FF D8 is the JPEG start-of-image marker.
                Assert.True(jpg[0] == 0xFF && jpg[1] == 0xD8, still);
            }
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(outDir, "frames"), "f*.jpg"));

            // state.json is the house the log tells of, with a cat at the explorer table.
            GameState state = LocalBackend.Deserialize(File.ReadAllText(Path.Combine(outDir, "state.json")));
            // A log ending ", known recipes 7" passes only if state.knownRecipes.Count is 7.
            Assert.EndsWith($", known recipes {state.knownRecipes.Count}", end);
            // Some cat's stationId must match an explorer_table item in any module.
            Assert.Contains(state.cats, c => state.modules.SelectMany(m => m.items).Any(i => i.id == c.stationId && i.def == "explorer_table"));
        }
    }
}
