/*
 * Tests the file exchange between the add-in and the Operator in a `bridge` folder under roaming
 * AppData. `OperatorBridge.Send` writes each request as its own JSON file. `OperatorBridge.Read`
 * takes new complete lines from `events.jsonl`, from a byte offset the caller keeps between calls.
 * A further test checks the message `EnsureRunning` returns when the Operator executable is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LorraVel.AI;
using Xunit;

namespace Tests
{
    /// <summary>The files that carry jobs to the Operator and its events back.</summary>
    public class OperatorBridgeTests
    {
        static readonly string Bridge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorraVel Operator", "bridge");
        static string Events { get { return Path.Combine(Bridge, "events.jsonl"); } }

        [Fact]
        public void SendWritesTheWholeRequest()
        {
            // The folder is emptied first, so only the two requests sent here are counted.
            if (Directory.Exists(Bridge)) Directory.Delete(Bridge, true);
            OperatorBridge.Send(new Dictionary<string, object> { { "cmd", "run" }, { "task", "Take off the walls" }, { "job", "abc" }, { "resume", false } });
            OperatorBridge.Send(new Dictionary<string, object> { { "cmd", "stop" } });
            var files = Directory.GetFiles(Bridge).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList();
            Assert.Equal(2, files.Count);
            // Names hold a 20-digit number and six hex digits, and sorting them by ordinal order
            // must give the order they were sent in: the run request first, then the stop.
            Assert.All(files, f => Assert.Matches("^req-[0-9]{20}-[0-9a-f]{6}\\.json$", f));
            // The keys are written in the order they were added to the dictionary, and `false`
            // stays a JSON boolean.
            Assert.Equal("{\"cmd\":\"run\",\"task\":\"Take off the walls\",\"job\":\"abc\",\"resume\":false}", File.ReadAllText(Path.Combine(Bridge, files[0])));
            Assert.Equal("{\"cmd\":\"stop\"}", File.ReadAllText(Path.Combine(Bridge, files[1])));
        }

        [Fact]
        public void ReadTakesWholeLinesOnly()
        {
            Directory.CreateDirectory(Bridge);
            if (File.Exists(Events)) File.Delete(Events);
            long offset = 0;
            // A missing events file gives no events and leaves the offset at 0.
            Assert.Empty(OperatorBridge.Read(ref offset));

            // The line "not json" is skipped. The last, unfinished line is left unread, so the
            // offset stops right after the second newline.
            File.WriteAllText(Events, "{\"kind\":\"start\",\"job\":\"é1\"}\nnot json\n{\"kind\":\"log\",\"te", new UTF8Encoding(false));
            var first = OperatorBridge.Read(ref offset);
            Assert.Equal("é1", Json.Str(first.Single(), "job"));
            // The offset counts UTF-8 bytes, not characters: "é" takes two bytes.
            Assert.Equal(Encoding.UTF8.GetByteCount("{\"kind\":\"start\",\"job\":\"é1\"}\nnot json\n"), offset);

            // Once its newline arrives, the unfinished line is read as a whole; a read after that
            // finds nothing new.
            File.AppendAllText(Events, "xt\":\"step\"}\n");
            Assert.Equal("step", Json.Str(OperatorBridge.Read(ref offset).Single(), "text"));
            Assert.Empty(OperatorBridge.Read(ref offset));

            // A file shorter than the offset was emptied: it is read from its start.
            File.WriteAllText(Events, "{\"kind\":\"done\"}\n");
            Assert.Equal("done", Json.Str(OperatorBridge.Read(ref offset).Single(), "kind"));
            // The offset lands at 16, the byte length of the new file: 15 characters of JSON plus
            // the newline.
            Assert.Equal(16, offset);
        }

        [Fact]
        public void EnsureRunningSaysWhenTheOperatorIsNotInstalled()
        {
            // This test needs the Operator executable to be absent. `EnsureRunning` then returns a
            // message for the user instead of throwing.
            Assert.False(File.Exists(Connect.OperatorExe));
            Assert.Equal("The LorraVel Operator is not installed. Run the LorraVel setup again (www.vendor.example/shop/).", OperatorBridge.EnsureRunning());
        }
    }
}
