/*
 * Unit tests for parts the driver relies on: BinLogReader fed a hand-built byte stream, an
 * ObjectsToDisk and ObjectsFromDisk round trip, and TinyProfiler2's output. Message encodes one
 * message as an opcode byte, a byte-reversed payload length and a payload of byte-reversed ints
 * and length-prefixed UTF-8 strings, with -1 for null. ReadInChunksOf serves such an array in
 * small reads, so the reader has to join partial messages. Greeting is a plain data type that
 * BuildTests also uses for RPC data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bee.BinLog;
using Bee.Core;
using Bee.Serialization;
using Xunit;

namespace Bee.BeeDriver.Tests
{
    public class Greeting
    {
        public string Text { get; set; }
    }

    public class PartsTests
    {
        // One binlog message as BinLogReader.cs lays it out; each field is an int or a string.
        static byte[] Message(byte opcode, params object[] fields)
        {
            var payload = new List<byte>();
            // ReverseEndianness makes BitConverter's bytes big-endian on a little-endian machine,
            // so 5 becomes 00 00 00 05.
            void Int(int value) => payload.AddRange(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(value)));
            foreach (var field in fields)
            {
                // Ints are checked first, then null; any other non-string type throws an
                // InvalidCastException on the cast.
                if (field is int value)
                    Int(value);
                else if (field == null)
                    Int(-1);
                else
                {
                    var bytes = Encoding.UTF8.GetBytes((string)field);
                    // The prefix counts bytes, not characters, so "héllo" gets a length of 6.
                    Int(bytes.Length);
                    payload.AddRange(bytes);
                }
            }
            // One opcode byte plus four length bytes come before the payload, so Message(4) is 5
            // bytes and Message(5, 0) is 9.
            return new[] { opcode }.Concat(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(payload.Count))).Concat(payload).ToArray();
        }

        /// <summary>
        /// Each delegate keeps its own position, and onRead runs before every read, including the
        /// first.
        /// </summary>
        static Func<byte[], int, int, CancellationToken, Task<int>> ReadInChunksOf(int chunk, byte[] stream, Action onRead = null)
        {
            var position = 0;
            return (buffer, start, length, _) =>
            {
                onRead?.Invoke();
                // With a chunk of 3, a request of 100 and 10 bytes left this gives 3; with 2 left
                // it gives 2; at the end it gives 0, which marks the end of the stream.
                var count = Math.Min(Math.Min(chunk, length), stream.Length - position);
                Array.Copy(stream, position, buffer, start, count);
                position += count;
                return Task.FromResult(count);
            };
        }

        [Fact]
        public async Task BinLogReaderDecodesEveryMessageAndCountsProgressUntilTheStreamEnds()
        {
            var stream = new[]
            {
                Message(1, 2, 3),
                Message(2, 1, 0, "out/a", "Compiling a", "a.rsp", null),
                Message(3, 1, "out/a", "Compiling a", "a.rsp", null, 7, "cc a", "héllo"),
                Message(4),
                Message(6, "greet", "{}", 5),
                Message(5, (int)BuildResult.Failed)
            }.SelectMany(m => m).ToArray();
            var reader = new BinLogReader();
            var seen = new List<object>();
            reader.OnBuildStarted += (in BuildStartedMessage m) => seen.Add(m.HighestThreadId);
            reader.OnNodeStarted += (in NodeStartedMessage m) => seen.Add((m.ThreadIndex, m.StartIndex, m.Node.DisplayName, m.Node.RspFile, m.Node.ProfilerOutput));
            reader.OnNodeFinished += (in NodeFinishedMessage m) => seen.Add((m.ThreadIndex, m.Node.Annotation, m.ExitCode, m.CmdLine, m.Output));
            reader.OnRPCAction += (in RPCActionMessage m) => seen.Add((m.Action, m.Data, m.NodeIndex));
            reader.OnBuildFinished += (in BuildFinishedMessage m) => seen.Add(m.Result);

            // Three bytes a read, so that every message arrives in pieces.
            Assert.False(await reader.ReadStreamUntilEndAsync(ReadInChunksOf(3, stream), _ => null, CancellationToken.None));

            // The empty message with opcode 4 adds nothing here, since no handler is attached for
            // it.
            Assert.Equal(new object[]
            {
                2,
                (1, 0, "Compiling a", "a.rsp", (string)null),
                (1, "out/a", 7, "cc a", "héllo"),
                ("greet", "{}", 5),
                BuildResult.Failed
            }, seen);
            // Matches the last int of the first message.
            Assert.Equal(3, reader.TotalNodesQueued);
            Assert.Equal(2, reader.TotalNodesFinishedToUpToDate);
        }

        [Fact]
        public async Task BinLogReaderStopsWithTrueWhenCancelled()
        {
            var cancellation = new CancellationTokenSource();
            var finished = 0;
            var reader = new BinLogReader();
            reader.OnBuildFinished += (in BuildFinishedMessage m) => finished++;
            // The first read already cancels, before any byte arrives.
            var stream = Message(4).Concat(Message(5, 0)).ToArray();

            // True reports that reading stopped because of cancellation, and no BuildFinished
            // handler ran.
            Assert.True(await reader.ReadStreamUntilEndAsync(ReadInChunksOf(5, stream, cancellation.Cancel), _ => null, cancellation.Token));
            Assert.Equal(0, finished);
        }

        [Fact]
        public void ObjectsWrittenToDiskComeBackByTheirType()
        {
            // The folder is new, so Write has to create it for the later Delete to succeed.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "data.json");
            var objects = new ObjectsToDisk();
            objects.Add(typeof(Greeting), new Greeting { Text = "hi" });
            objects.Write(path);

            var read = new ObjectsFromDisk(path);
            Assert.Equal("hi", ((Greeting)read.Get(typeof(Greeting))).Text);
            // A type that was never added comes back as null instead of throwing.
            Assert.Null(read.Get(typeof(PartsTests)));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void ProfilerWritesItsSectionsAndMergesExternalTraceEventsThatExist()
        {
            var external = Path.GetTempFileName();
            // A single trace event line with a trailing comma, like the files BuildTests merges.
            File.WriteAllText(external, "{\"name\":\"external\",\"ph\":\"X\",\"ts\":1,\"dur\":1,\"pid\":1,\"tid\":0},\n");
            var output = Path.GetTempFileName();
            var profiler = new TinyProfiler2();
            // The empty block opens and closes the section at once, and it must still be recorded.
            using (profiler.SetupNewTrack("worker").Section("driver section"))
            {
            }
            profiler.AddExternalTraceEventsFile(external);
            // The path given through a Task does not exist, and Write must still succeed and keep
            // the other events.
            profiler.AddExternalTraceEventsFile(Task.FromResult(external + ".missing"));

            // The process id and name apply to the profiler's own sections and appear as
            // process_name and thread_name metadata events.
            profiler.Write(output, new ChromeTraceOptions { ProcessName = "driver", ProcessId = 9, ProcessSortIndex = -2 });

            var events = JsonDocument.Parse(File.ReadAllText(output)).RootElement.GetProperty("traceEvents").EnumerateArray().ToArray();
            Assert.Contains(events, e => e.GetProperty("name").GetString() == "driver section" && e.GetProperty("pid").GetInt32() == 9);
            Assert.Contains(events, e => e.GetProperty("name").GetString() == "external");
            Assert.Contains(events, e => e.GetProperty("name").GetString() == "process_name" && e.GetProperty("args").GetProperty("name").GetString() == "driver");
            Assert.Contains(events, e => e.GetProperty("name").GetString() == "thread_name" && e.GetProperty("args").GetProperty("name").GetString() == "worker");
            File.Delete(external);
            File.Delete(output);
        }
    }
}
