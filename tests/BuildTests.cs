/*
 * Integration tests that run BeeDriver end to end in a temporary folder. Each test either uses the
 * example program's request unchanged or replaces its build program with a shell script that
 * copies a hand-written graph.json to the path given as its first argument. Builds go through the
 * Build helper, which waits for both the result and the profile write. The assertions then check
 * node annotations, driver messages, status, the profile and how many build program or backend
 * processes were started. Each instance owns one temp directory, created when the field is
 * initialised and deleted recursively in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bee.BinLog;
using Bee.Serialization;
using Example;
using Xunit;

namespace Bee.BeeDriver.Tests
{
    // Each test builds a folder of its own through the example's process runner and the backend stand-in.
    public class BuildTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class again for each test case, so every test gets its own empty
        /// folder and no state carries over.
        /// </summary>
        readonly string _root = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The recursive delete removes scripts, outputs and build state together, so it must not
        /// run while a build is still writing.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        string PathOf(string name) => Path.Combine(_root, name);

        // A request whose build program is a script that runs the given lines, then writes these nodes
        // as the graph and an empty set of output data.
        BuildRequest RequestWithGraph(string scriptLines, params object[] nodes)
        {
            // Anonymous objects serialize with their property names as written, so keys such as
            // Annotation, Action and Dependencies appear verbatim, and a node leaves out any
            // property it does not declare.
            File.WriteAllText(PathOf("graph.json"), JsonSerializer.Serialize(new { Nodes = nodes }));
            // The script runs scriptLines first, so an exit in them stops it before the graph is
            // copied. "${1%.json}" removes a trailing .json, so for a first argument of
            // x/graph.json the output data goes to x/graph.outputdata.
            File.WriteAllText(PathOf("build.sh"), scriptLines + "\ncp graph.json \"$1\"\necho {} > \"${1%.json}.outputdata\"\n");
            // Starting from the example's request keeps its other settings, such as the backend,
            // and only the build program is replaced.
            var request = Program.RequestFor(_root);
            // build.sh and graph.json are named by relative paths, so the script only finds them
            // when it runs from the test folder.
            request.BuildProgram = new ExternalProgram("sh", "build.sh");
            return request;
        }

        // Waits for the profile too, which the default ProfilerMode writes into the build state directory.
        static async Task<BeeDriverResult> Build(BuildRequest request)
        {
            // TaskObject finishes before the profile is necessarily written, which is why the
            // profile task is awaited separately.
            var result = await BeeDriver.BuildAsync(request).TaskObject;
            // Awaiting here means no later build or Dispose can touch the folder while the profile
            // is still being written.
            await result.ProfileOutputWritingTask;
            return result;
        }

        /// <summary>
        /// Keeps the order of NodeFinishedMessages and gives an empty array when no node ran.
        /// </summary>
        static string[] Annotations(BeeDriverResult result) => result.NodeFinishedMessages.Select(m => m.Node.Annotation).ToArray();

        /// <summary>
        /// Runs once with DAG verification deferred and once without, and both must show the same
        /// incremental behaviour.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task BuildsAFolderThenRunsOnlyWhatItsChangesNeed(bool deferDagVerification)
        {
            // Only a.txt exists at first, so the first build produces just out/a.txt and the "all"
            // node.
            File.WriteAllText(PathOf("a.txt"), "hello\n");
            var request = Program.RequestFor(_root);
            request.DeferDagVerification = deferDagVerification;

            var first = await Build(request);
            Assert.True(first.Success, first.ToString());
            Assert.Equal(new[] { "out/a.txt", "all" }, Annotations(first));
            Assert.Equal("HELLO\n", File.ReadAllText(PathOf("out/all.txt")));
            // The example's build program reports its outputs as a FileList in its output data,
            // and Get looks it up by type and returns it as object.
            Assert.Equal(new[] { "out/a.txt", "out/all.txt" }, ((FileList)first.DataFromBuildProgram.Get(typeof(FileList))).Files);
            // Exactly one build program start so far, which the later counts build on.
            Assert.Single(request.BuildProgram.StartedPrograms);

            // Nothing changed, so no node reports finishing and the build program is not started
            // again; the count stays at one.
            var second = await Build(request);
            Assert.True(second.Success, second.ToString());
            Assert.Empty(second.NodeFinishedMessages);
            Assert.Single(request.BuildProgram.StartedPrograms);

            // A new input file makes the build program run a second time, but only out/b.txt and
            // "all" rerun while out/a.txt stays up to date.
            File.WriteAllText(PathOf("b.txt"), "world\n");
            var third = await Build(request);
            Assert.Equal(2, request.BuildProgram.StartedPrograms.Count);
            Assert.Equal(new[] { "out/b.txt", "all" }, Annotations(third));
            // "all" joins the upper-cased contents of both files, a.txt first.
            Assert.Equal("HELLO\nWORLD\n", File.ReadAllText(PathOf("out/all.txt")));
        }

        [Fact]
        public async Task AFailedNodeIsReportedAndStopsTheBuildUnlessAskedToContinue()
        {
            // "bad" exits with 3, "dependent" needs "bad", and "independent" needs nothing, so the
            // three cover a failure, an unaffected node and a blocked node.
            var request = RequestWithGraph("",
                new { Annotation = "bad", Action = "echo oops; exit 3", RspFile = "bad.rsp", RspContents = "rsp contents" },
                new { Annotation = "independent", Action = "true" },
                new { Annotation = "dependent", Action = "true", Dependencies = new[] { "bad" } });

            var result = await Build(request);
            Assert.False(result.Success);
            // By default the build stops at the first failure, so neither other node is reported.
            Assert.Equal(new[] { "bad" }, Annotations(result));
            var summary = new StringWriter();
            result.WriteSummary(summary);
            // The summary must hold the annotation, the command line, the exit code, the rsp
            // file's contents and the node's output.
            foreach (var expected in new[] { "Annotation: bad", "Cmdline: echo oops; exit 3", "ExitCode: 3", "rsp contents", "oops" })
                Assert.Contains(expected, summary.ToString());

            request.ContinueBuildingAfterFirstFailure = true;
            // With continuing enabled, "independent" runs after "bad", while "dependent" still
            // never runs because its dependency failed.
            Assert.Equal(new[] { "bad", "independent" }, Annotations(await Build(request)));
        }

        [Fact]
        public async Task ATargetRunsOnlyItsNodeAndItsDependencies()
        {
            var request = RequestWithGraph("",
                new { Annotation = "a", Action = "true" },
                new { Annotation = "b", Action = "true", Dependencies = new[] { "a" } },
                new { Annotation = "c", Action = "true" });
            // The target is picked by annotation, so "c", which "b" does not need, is left out.
            request.Target = "b";

            Assert.Equal(new[] { "a", "b" }, Annotations(await Build(request)));
        }

        [Fact]
        public async Task BuildProgramWarningsAreCarriedAndItsErrorsOrExitCodeFailTheBuild()
        {
            // The script still exits 0, so the failure comes only from an output line starting
            // with "error:", which turns into an Error message.
            var errored = await Build(RequestWithGraph("echo 'error: broken'"));
            Assert.False(errored.Success);
            Assert.Contains(errored.BeeDriverMessages, m => m.Kind == BeeDriverResult.MessageKind.Error && m.Text == "error: broken");

            var exited = await Build(RequestWithGraph("echo 'last words'; exit 3"));
            Assert.False(exited.Success);
            // A nonzero exit gives exactly one driver message, which holds the exit code followed
            // by the program's output.
            Assert.Contains("BuildProgram exited with code 3.\nlast words", exited.BeeDriverMessages.Single().Text);

            // Neither failed run wrote a graph, so the example's build program runs here.
            var warned = await Build(Program.RequestFor(_root));
            Assert.True(warned.Success, warned.ToString());
            // The folder has no .txt file, so the example's build program emits a warning, and the
            // build still succeeds.
            Assert.Contains(warned.BeeDriverMessages, m => m.Kind == BeeDriverResult.MessageKind.Warning && m.Text.StartsWith("warning: there is no .txt file"));
        }

        [Fact]
        public async Task StatusTellsWhatRunsAndHowFarTheBuildIs()
        {
            // Sleeping in the build program keeps the "Running BuildProgram" status visible long
            // enough for polling to see it, and the slow node's DisplayName becomes the status
            // text while it runs.
            var build = BeeDriver.BuildAsync(RequestWithGraph("sleep 1",
                new { Annotation = "quick", Action = "true" },
                new { Annotation = "slow", DisplayName = "Sleeping", Action = "sleep 1" }));
            // Records each distinct pair of description and progress; progress is null while the
            // build program runs.
            var seen = new HashSet<(string, (int, int)?)>();
            // Polls every 20 ms until the build task completes, so short-lived states may be
            // missed but the one-second phases are not.
            while (!build.TaskObject.IsCompleted)
            {
                seen.Add((build.Status.Description, build.Status.Progress));
                await Task.Delay(20);
            }

            var result = await build.TaskObject;
            await result.ProfileOutputWritingTask;
            Assert.True(result.Success);
            Assert.Contains(("Running BuildProgram", null), seen);
            // With two nodes in the graph, (1, 2) is expected while the sleeping node runs after
            // the quick one.
            Assert.Contains(("Sleeping", (1, 2)), seen);
            Assert.Equal("Finished", build.Status.Description);
        }

        [Fact]
        public async Task ARegisteredRPCCallbackGetsTheNodesDataAndItsExceptionFailsTheNode()
        {
            // RPCData maps a type's full name to its serialized object, here
            // {"Bee.BeeDriver.Tests.Greeting":{"Text":"hi"}}.
            var data = $"{{\"{typeof(Greeting).FullName}\":{{\"Text\":\"hi\"}}}}";
            var request = RequestWithGraph("",
                new { Annotation = "greet", RPCAction = "greet", RPCData = data },
                new { Annotation = "refuse", RPCAction = "refuse", RPCData = data });
            // Without this, the failing "refuse" node could stop the build before both callbacks
            // are checked.
            request.ContinueBuildingAfterFirstFailure = true;
            string greeted = null;
            // The callback receives the Greeting read from the node's RPCData under its type name.
            request.RegisterRPCCallback<Greeting>("greet", g => greeted = g.Text);
            // A thrown exception must show up as a nonzero exit code, with its message in the
            // node's output.
            request.RegisterRPCCallback<Greeting>("refuse", g => throw new InvalidOperationException("no greeting today"));

            var result = await Build(request);

            Assert.Equal("hi", greeted);
            // Indexing by 0 and 1 expects "greet" to finish before "refuse".
            Assert.Equal(0, result.NodeFinishedMessages[0].ExitCode);
            Assert.NotEqual(0, result.NodeFinishedMessages[1].ExitCode);
            Assert.Contains("no greeting today", result.NodeFinishedMessages[1].Output);
            Assert.False(result.Success);
        }

        [Fact]
        public async Task AnRPCActionThatNobodyRegisteredFailsTheBuild()
        {
            // "{}" holds no objects, so the failure comes only from the unregistered action name.
            var result = await Build(RequestWithGraph("", new { Annotation = "ask", RPCAction = "unknown", RPCData = "{}" }));

            Assert.False(result.Success);
            // Exactly one driver message is expected, and it names the missing action.
            Assert.Contains("RPC action named 'unknown', but no RPC Action with that identifier was registered", result.BeeDriverMessages.Single().Text);
        }

        [Fact]
        public async Task TheProfileMergesTheDriversTheBackendsTheBuildProgramsAndANodesEvents()
        {
            // Builds one Chrome trace event with a trailing comma, the line format these
            // .traceevents files use; only the name changes.
            static string Event(string name) => $"{{\"name\":\"{name}\",\"ph\":\"X\",\"ts\":1,\"dur\":1,\"pid\":1,\"tid\":0}},";
            // The build program's third argument is a trace events path, and the event written
            // there must reach the merged profile.
            var request = RequestWithGraph($"echo '{Event("from build program")}' > \"$3\"",
                new { Annotation = "traced", Action = $"echo '{Event("from node")}' > node.traceevents", ProfilerOutput = "node.traceevents" });
            request.ProfilerOutputFile = PathOf("profile.json");

            // The profile task's result is the path it wrote to.
            var profile = await (await Build(request)).ProfileOutputWritingTask;

            Assert.Equal(PathOf("profile.json"), profile);
            var names = JsonDocument.Parse(File.ReadAllText(profile)).RootElement.GetProperty("traceEvents").EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToArray();
            // Expects the backend section, the node's section under its annotation, and both
            // echoed events.
            foreach (var expected in new[] { "RunBackend", "traced", "from build program", "from node" })
                Assert.Contains(expected, names);

            // With no output file set, the profile goes to beedriver.traceevents in the
            // build-state folder.
            request.ProfilerOutputFile = null;
            var defaultProfile = await (await Build(request)).ProfileOutputWritingTask;
            Assert.Equal(PathOf("build-state/beedriver.traceevents"), defaultProfile);
            Assert.True(File.Exists(defaultProfile));
        }

        [Fact]
        public async Task CancellingEndsTheBuildAndTheBackendSoon()
        {
            // A 60-second node would outlast the ten-second limit below, so passing shows that
            // cancelling really stops it.
            var request = RequestWithGraph("", new { Annotation = "slow", DisplayName = "Sleeping", Action = "sleep 60" });
            var cancellation = new CancellationTokenSource();
            var build = BeeDriver.BuildAsync(request, cancellation.Token);
            // Waits until the node is running, so cancelling hits a busy backend rather than the
            // build program.
            while (build.Status.Description != "Sleeping")
                await Task.Delay(20);

            var stopwatch = Stopwatch.StartNew();
            cancellation.Cancel();
            // Cancelling may end in a result that names the cancellation or in an
            // OperationCanceledException; both are accepted.
            try
            {
                var result = await build.TaskObject;
                Assert.Contains("Request cancelled while reading the binlog", result.ToString());
            }
            catch (OperationCanceledException)
            {
            }
            // WaitAsync throws a TimeoutException if the last backend process has not exited
            // within ten seconds.
            await request.BackendProgram.StartedPrograms.Last().WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10));

            // A task that never completes, wrapped with an already-cancelled token, must throw
            // rather than hang.
            var wait = new TaskCompletionSource<int>().Task.WithCancellation(cancellation.Token);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
        }

        [Fact]
        public async Task AnUpdaterFixesAFailingSourceAndTheBackendRunsAgain()
        {
            // "broken" makes the grep below exit with 1, which sets off the updater.
            File.WriteAllText(PathOf("source.txt"), "broken");
            var request = RequestWithGraph("", new { Annotation = "check", Action = "grep fixed source.txt" });
            request.SourceFileUpdaters = new SourceFileUpdaterBase[] { new FixingUpdater(PathOf("source.txt")) };
            request.ProcessSourceFileUpdatersResult = new CopyingHandler();

            var result = await Build(request);

            Assert.True(result.Success, result.ToString());
            Assert.Equal(0, result.NodeFinishedMessages.Single().ExitCode);
            Assert.Equal("fixed source.txt", result.BeeDriverMessages.Single().Text);
            // A single Build call must start the backend three times, so the applied fix leads to
            // the backend running again.
            Assert.Equal(3, request.BackendProgram.StartedPrograms.Count);
        }

        /// <summary>
        /// Returns no results for a successful node. For a failed one it writes "fixed" to a new
        /// temp file and proposes it as the source's new contents, together with a Warning that
        /// becomes the build's only driver message.
        /// </summary>
        class FixingUpdater : SourceFileUpdaterBase
        {
            readonly string _source;

            public FixingUpdater(string source)
            {
                _source = source;
            }

            public override Task<Results> StartIfYouCanFixProblemsInTheseMessages(in NodeFinishedMessage nodeFinishedMessage, ObjectsFromDisk dataFromBuildProgram, CancellationToken cancellationToken)
            {
                if (nodeFinishedMessage.ExitCode == 0)
                    return Task.FromResult(Results.Empty);
                // GetTempFileName creates an empty file with a unique name, which the next line
                // fills.
                var fixedFile = Path.GetTempFileName();
                File.WriteAllText(fixedFile, "fixed");
                var update = new Update { originalFileWithError = _source, tempFileWithNewContents = fixedFile };
                return Task.FromResult(new Results { ProducedUpdates = new[] { update }, Messages = new[] { new BeeDriverResult.Message("fixed source.txt", BeeDriverResult.MessageKind.Warning) } });
            }
        }

        class CopyingHandler : SourceFileUpdatersResultHandler
        {
            public CopyingHandler() : base(false)
            {
            }

            /// <summary>
            /// Overwrites each source with its temp file, replacing any existing contents, and
            /// returns true.
            /// </summary>
            protected override bool ProcessUpdaterResults(SourceFileUpdaterBase.Update[] producedUpdates)
            {
                foreach (var update in producedUpdates)
                    File.Copy(update.tempFileWithNewContents, update.originalFileWithError, true);
                return true;
            }
        }
    }
}
