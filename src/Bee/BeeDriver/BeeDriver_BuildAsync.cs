/*
 * Starts a build that runs in the background and drives it to a result. It writes the build
 * program's input data, then runs the backend in a loop. When the backend asks for it, the
 * external build program is rerun, at most six times. Source file updaters can repair failed nodes
 * and ask for a restart. Every step shares one InternalState, which holds the request, the
 * cancellation token, the profiler and the file paths built from the state directory and the dag
 * name. Callers poll ActiveBuild.Status for the latest status message and await TaskObject for a
 * BeeDriverResult; exceptions other than cancellation become a failed result.
 */
using Bee.BinLog;
using Bee.Core;
using Bee.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NiceIO;

namespace Bee.BeeDriver
{
    /// <summary>
    /// Per-build state passed to EntryPoint, the build program helpers and
    /// BeeDriver_RunBackend.RunBackend; the file paths are computed once in BuildAsync and stay
    /// fixed for the whole build.
    /// </summary>
    class InternalState
    {
        public BuildRequest BuildRequest { get; set; }
        public StatusProvider StatusProvider { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public TinyProfiler2 MainProfiler { get; set; }
        /// <summary>
        /// Completes when WriteDataForBuildProgram has written the input data file; depending on
        /// DeferDagVerification that happens before or after EntryPoint starts.
        /// </summary>
        public Task WriteDataForBuildProgramTask { get; set; }
        public int BackendRunCount { get; set; }

        public NPath BuildStateDirectory { get; set; }
        public NPath DagFile { get; set; }
        public NPath DagJsonFile { get; set; }
        public NPath InputDataFile { get; set; }
        public NPath OutputDataFile { get; set; }

    }

    public static class BeeDriver
    {

        public static ActiveBuild BuildAsync(BuildRequest buildRequest, CancellationToken cancellationToken = default(CancellationToken))
        {
            // While this block runs, anything posted to the caller's SynchronizationContext is
            // blocked, and the message names the likely cause.
            using (new TemporarilyBlockAllSchedulingToSynchronizationContext(
                       "It looks like some code inside the BeeDriver has captured the SynchronizationContext and posted " +
                       "something to it. Most likely it called await without .ConfigureAwait(false)"))
            {
                var statusProvider = new StatusProvider();
                var dagGenerationCompletionSource = new TaskCompletionSource<int>();
                // A missing state directory throws here, to the caller, instead of becoming a
                // failed BeeDriverResult.
                var buildStateDirectory = new NPath(buildRequest.BuildStateDirectory ?? throw new ArgumentNullException(nameof(buildRequest.BuildStateDirectory)));
                // Example: directory "state" and DagName "main" give state/main.dag,
                // state/main.dag.json, state/main-inputdata.json and state/main.dag.outputdata.
                var dagFileBaseName = $"{buildStateDirectory}/{buildRequest.DagName}";

                var state = new InternalState
                {
                    BuildRequest = buildRequest,
                    StatusProvider = statusProvider,
                    CancellationToken = cancellationToken,
                    MainProfiler = new TinyProfiler2(),
                    WriteDataForBuildProgramTask = dagGenerationCompletionSource.Task,
                    BuildStateDirectory = buildStateDirectory,
                    DagFile = $"{dagFileBaseName}.dag",
                    DagJsonFile = $"{dagFileBaseName}.dag.json",
                    InputDataFile = $"{dagFileBaseName}-inputdata.json",
                    OutputDataFile = $"{dagFileBaseName}.dag.outputdata",
                };

                // Without deferral the input data is written before EntryPoint starts; with
                // deferral EntryPoint runs up to its first pending await and the data is written
                // afterwards on the calling thread.
                if (!buildRequest.DeferDagVerification)
                    WriteDataForBuildProgram(state, dagGenerationCompletionSource);


                var taskObject = AwaitAndCatchExceptions(async () => await EntryPoint(state).ConfigureAwait(false));
                if (buildRequest.DeferDagVerification)
                    WriteDataForBuildProgram(state, dagGenerationCompletionSource);

                return new ActiveBuild
                {
                    CurrentStatusProvider = statusProvider,
                    TaskObject = taskObject
                };
            }
        }

        /// <summary>
        /// Loads the build program's output data on the thread pool; the token only prevents the
        /// load if it has not started yet.
        /// </summary>
        static Task<ObjectsFromDisk> ReadBuildProgramOutputAsync(InternalState state)
        {
            return Task.Run(() => new ObjectsFromDisk(state.OutputDataFile.ToString()), state.CancellationToken);
        }


        /// <summary>
        /// Runs each generator in Storage in order, each inside a profiler section named after its
        /// method. Non-null objects are kept under their runtime type. The objects are written to
        /// the input data file and then the source is completed. An exception from a generator or
        /// from the write reaches the caller of BuildAsync before the source completes.
        /// </summary>
        static void WriteDataForBuildProgram(InternalState state, TaskCompletionSource<int> dagGenerationCompletionSource)
        {
            var objectsForStorage = new ObjectsToDisk();
            foreach (var objectGeneratorFunc in state.BuildRequest.DataForBuildProgram.Storage)
                using (state.MainProfiler.Section(objectGeneratorFunc.Method.Name))
                {
                    foreach (var generatedObject in objectGeneratorFunc())
                        if (generatedObject != null)
                            objectsForStorage.Add(generatedObject.GetType(), generatedObject);
                }

            using (state.MainProfiler.Section("WriteJson"))
            {
                objectsForStorage.Write(state.InputDataFile.ToString());
                // Completed after the write, so anything waiting on WriteDataForBuildProgramTask
                // sees a finished file; only one of the two call sites in BuildAsync runs, so the
                // result is set once.
                dagGenerationCompletionSource.SetResult(0);
            }
        }

        /// <summary>
        /// Each round runs the backend and collects updater tasks. If the backend needs the build
        /// program, the program runs, its output is reloaded, errors end the build, and the loop
        /// repeats with the new dag.json. Otherwise updater results are applied and may restart the
        /// loop. Success means the last backend run reported FinishedSuccessfully.
        /// </summary>
        static async Task<BeeDriverResult> EntryPoint(InternalState state)
        {
            var mainAsyncTrack = state.MainProfiler.SetupNewTrack("BuildAsync");

            // Started at once so the load overlaps the first backend run; updater tasks read its
            // Result and block on their pool thread until it is loaded.
            var taskToReadBuildProgramOutput = ReadBuildProgramOutputAsync(state);

            NPath pathOfNewDagJsonFile = null;
            int buildProgramRunCount = 0;
            var lastBuildProgramRunMessages = Array.Empty<BeeDriverResult.Message>();

            // Annotations that already had updaters started; cleared only after a build program
            // run, so an updater-requested restart does not retry the same annotations.
            var attemptedScriptUpdaterOn = new HashSet<string>();

            var allUpdaterMessages = new List<BeeDriverResult.Message>();
            (List<NodeFinishedMessage> nodeFinishedMessages, BuildResult buildResult) runBackendResult;
            while(true)
            {
                var scriptUpdaterTasks = new List<Task<SourceFileUpdaterBase.Results>>();
                // For each annotation not yet seen, the callback starts one thread-pool task per
                // configured updater, passing the message and the build program output; a null
                // SourceFileUpdaters means none start.
                runBackendResult = await BeeDriver_RunBackend.RunBackend(state, pathOfNewDagJsonFile, msg =>
                {
                    if (attemptedScriptUpdaterOn.Add(msg.Node.Annotation))
                    {
                        scriptUpdaterTasks.AddRange((state.BuildRequest.SourceFileUpdaters ?? Array.Empty<SourceFileUpdaterBase>()).Select(updater =>
                        {
                            return Task.Run(() =>
                            {
                                return updater.StartIfYouCanFixProblemsInTheseMessages(msg, taskToReadBuildProgramOutput.Result, state.CancellationToken);
                            }, state.CancellationToken);
                        }));
                    }
                }, mainAsyncTrack).ConfigureAwait(false);

                // All updater tasks finish before the next decision; an updater exception
                // propagates out of EntryPoint and becomes a failed result through
                // AwaitAndCatchExceptions.
                foreach (var updaterTask in scriptUpdaterTasks)
                    await updaterTask;

                pathOfNewDagJsonFile = null; //we don't want subsequent backend runs to keep rebuilding the bee.dag.json file, so if it gets rebuild, we tell bee to continue reading the dag.json file from the same location. This is safe, as the only way the dag can be regenerated is due to script changes.

                if (runBackendResult.buildResult == BuildResult.BuildProgramNeedsToRun)
                {
                    // A fresh dag may fail differently, so updaters may run again on annotations
                    // they already saw.
                    attemptedScriptUpdaterOn.Clear();
                    state.StatusProvider.SetStatusMessage("Running BuildProgram");
                    using (mainAsyncTrack.Section("await ExecuteBuildProgram"))
                        lastBuildProgramRunMessages = await ExecuteBuildProgram(state, buildProgramRunCount++).ConfigureAwait(false);

                    // The build program might have changed its output data or input data, so we need to read fresh.
                    taskToReadBuildProgramOutput = ReadBuildProgramOutputAsync(state);

                    // Any error line from the build program ends the build through FailResult,
                    // with no node messages, no output data and no profile output.
                    if (lastBuildProgramRunMessages.Any(m => m.Kind == BeeDriverResult.MessageKind.Error))
                        return FailResult(lastBuildProgramRunMessages);

                    // Only the backend run right after a build program run receives this path; the
                    // reset at the top of the loop clears it afterwards.
                    pathOfNewDagJsonFile = state.DagJsonFile;
                    continue;
                }
                else
                {
                    using (mainAsyncTrack.Section("await WaitForAndApplyScriptUpdaters"))
                    {
                        // runAgain is true only when the request's result processor asks for a
                        // restart; messages from every round are accumulated.
                        var (runAgain, updaterMessages) = await WaitForAndApplyScriptUpdaters(state, scriptUpdaterTasks.ToArray(), mainAsyncTrack).ConfigureAwait(false);
                        allUpdaterMessages.AddRange(updaterMessages);
                        if (runAgain)
                            continue;
                    }
                }
                // Reached when the backend did not need the build program and no restart was
                // requested.
                break;
            }

            state.StatusProvider.SetStatusMessage("Finished");
            ObjectsFromDisk outputDataFromBuildProgram;
            // Waits for the most recent output load, which may be one started after a build
            // program run.
            using (mainAsyncTrack.Section("await taskToReadBuildProgramOutput"))
            outputDataFromBuildProgram = await taskToReadBuildProgramOutput.ConfigureAwait(false);
            // BeeDriverMessages holds the last build program run's messages followed by updater
            // messages from all rounds.
            return new BeeDriverResult
            {
                BuildRequest = state.BuildRequest,
                NodeFinishedMessages = runBackendResult.nodeFinishedMessages.ToArray(),
                Success = runBackendResult.buildResult == BuildResult.FinishedSuccessfully,
                BeeDriverMessages = lastBuildProgramRunMessages.Concat(allUpdaterMessages).ToArray(),
                DataFromBuildProgram = outputDataFromBuildProgram,
                DagJsonFile = state.DagJsonFile.ToString(SlashMode.Native),
                ProfileOutputWritingTask = MakeWriteProfilerOutputTask(state)
            };
        }

        /// <summary>
        /// Writing happens when either an output file or a profiler mode is set; an explicit file
        /// with ProfilerMode.None still gets written. The trace is written on the thread pool and
        /// the task yields the path used.
        /// </summary>
        static Task<string> MakeWriteProfilerOutputTask(InternalState internalState)
        {
            if (internalState.BuildRequest.ProfilerOutputFile == null && internalState.BuildRequest.ProfilerMode == ProfilerMode.None)
                return Task.FromResult<string>(null);
            return Task.Run(() =>
            {
                var profilerOutputFile = internalState.BuildRequest.ProfilerOutputFile;
                var output = profilerOutputFile != null ? profilerOutputFile : GetDefaultLogPath(internalState);
                output.EnsureParentDirectoryExists();
                internalState.MainProfiler.Write(output.ToString(), new ChromeTraceOptions
                    {ProcessName = internalState.BuildRequest.ProfilerProcessName, ProcessId = Process.GetCurrentProcess().Id, ProcessSortIndex = -2});
                return output.ToString();
            }, internalState.CancellationToken);
        }

        static internal NPath GetDefaultLogPath(InternalState internalState)
        {
            var extension = internalState.BuildRequest.ProfilerMode == ProfilerMode.TraceEvents ? "traceevents" : "json";
            // For example, with a build state directory of "state" and TraceEvents the
            // profile goes to "state/beedriver.traceevents", otherwise to "state/beedriver.json".
            return new NPath(internalState.BuildRequest.BuildStateDirectory).Combine("beedriver").ChangeExtension(extension);
        }

        /// <summary>
        /// With no tasks it returns no restart and no messages. Otherwise it waits for every
        /// updater and gathers their messages and updates. Results without updates never restart.
        /// If there are updates, the request's ProcessSourceFileUpdatersResult decides whether to
        /// restart.
        /// </summary>
        static async Task<(bool runAgain, BeeDriverResult.Message[] updaterMessages)> WaitForAndApplyScriptUpdaters(InternalState state, Task<SourceFileUpdaterBase.Results>[] scriptUpdaterTasks, Track buildAsyncTrack)
        {
            if (!scriptUpdaterTasks.Any())
                return (false, Array.Empty<BeeDriverResult.Message>());

            var allScriptUpdatersReady = Task.WhenAll(scriptUpdaterTasks);
            using (buildAsyncTrack.Section("await ScriptUpdaters"))
            {
                // The 500 ms delay only decides whether to show a waiting status. Cancelling the
                // token completes the delay early, WhenAny does not throw, and the code still
                // waits for all updaters.
                var completedTask = await Task.WhenAny(allScriptUpdatersReady, Task.Delay(500, state.CancellationToken)).ConfigureAwait(false);
                if (completedTask != allScriptUpdatersReady)
                {
                    //it's now taking a while, let's note that we are waiting for script updates
                    state.StatusProvider.SetStatusMessage("Waiting for script updater");
                    await allScriptUpdatersReady.ConfigureAwait(false); //still wait for it
                }
            }

            // After WhenAll has finished, every Result is available without blocking; an updater
            // fault would already have thrown from the await.
            var updaterMessages = scriptUpdaterTasks.SelectMany(r => r.Result.Messages).ToArray();
            var allUpdates = scriptUpdaterTasks.SelectMany(r => r.Result.ProducedUpdates).ToArray();
            if (!allUpdates.Any())
                return (false, updaterMessages);

            state.StatusProvider.SetStatusMessage("Processing results of script updaters");
            using (buildAsyncTrack.Section("await ProcessScriptUpdaterResult"))
            {
                var shouldRestart = await state.BuildRequest.ProcessSourceFileUpdatersResult.ProcessUpdaterResultsAsync(allUpdates, state.CancellationToken).ConfigureAwait(false);
                return (shouldRestart, updaterMessages);
            }
        }

        /// <summary>
        /// buildProgramRunCount counts earlier runs in this build; 6 means six runs have already
        /// happened.
        /// </summary>
        static async Task<BeeDriverResult.Message[]> ExecuteBuildProgram(InternalState state, int buildProgramRunCount)
        {
            if (buildProgramRunCount == 6)
            {
                throw new BeeDriverException($"Backend has requested a buildprogram run {buildProgramRunCount} times.");
            }
            // Example: run 0 uses buildprogram0.traceevents next to the dag.json. Any leftover
            // file is deleted first so an old trace is not merged.
            var traceEventsFile = state.DagJsonFile.Parent.Combine($"buildprogram{buildProgramRunCount}.traceevents").DeleteIfExists();
            // Arguments are, in order: the dag.json path, the input data path with forward slashes
            // and the trace path with native slashes, each quoted.
            string[] buildSetupArguments =
            {
                state.DagJsonFile.ToString().InQuotes(),
                state.InputDataFile.InQuotes(SlashMode.Forward),
                traceEventsFile.InQuotes(SlashMode.Native)
            };
            var runningBuildProgram = state.BuildRequest.BuildProgram.Start(state.BuildRequest.ProjectRoot, buildSetupArguments, null);

            var result = await runningBuildProgram.WaitForExitAsync(CancellationToken.None /*we can't cancel it, has side effects */).ConfigureAwait(false);

            var stdout = result.Output;
            // A nonzero exit becomes a BeeDriverException carrying stdout, which
            // AwaitAndCatchExceptions turns into a failed result with that text.
            if (result.ExitCode != 0)
                throw new BeeDriverException($"BuildProgram exited with code {result.ExitCode}.\n{stdout}");

            // The trace is merged into the main profile only if the build program wrote it.
            if (traceEventsFile.FileExists())
            {
                state.MainProfiler.AddExternalTraceEventsFile(traceEventsFile.ToString());
            }

            return ExtractDriverMessagesFromStdout(stdout).ToArray();
        }

        private static BeeDriverResult FailResult(BeeDriverResult.Message[] messages)
        {
            return new BeeDriverResult
            {
                NodeFinishedMessages = Array.Empty<NodeFinishedMessage>(),
                BeeDriverMessages = messages,
                Success = false
            };
        }

        /// <summary>
        /// Splitting on CR and LF separately leaves empty entries for CRLF endings; they match
        /// neither prefix. Matching is case-sensitive at the start of the line, and the whole line
        /// is kept, so "error: x" becomes an Error message with text "error: x".
        /// </summary>
        static IEnumerable<BeeDriverResult.Message> ExtractDriverMessagesFromStdout(string buildProgramStdOut)
        {
            var lines = buildProgramStdOut.Split(new[] { '\r', '\n' });
            foreach (var line in lines)
            {
                if (line.StartsWith("warning:"))
                    yield return new BeeDriverResult.Message(line, BeeDriverResult.MessageKind.Warning);
                if (line.StartsWith("error:"))
                    yield return new BeeDriverResult.Message(line, BeeDriverResult.MessageKind.Error);
            }
        }

        /// <summary>
        /// Cancellation is rethrown so the task ends canceled. Any other exception becomes a failed
        /// result with one error message. A BeeDriverException contributes only its prefixed
        /// message, while other exceptions contribute their full text including the stack trace.
        /// </summary>
        static async Task<BeeDriverResult> AwaitAndCatchExceptions(Func<Task<BeeDriverResult>> action)
        {
            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e) // definitely want to have a catch all exception handler
            {
                var message = ((e as BeeDriverException)?.Message) ?? $"Unhandled exception during build: {e}";

                return new BeeDriverResult
                {
                    Success = false,
                    BeeDriverMessages = new[]
                    {
                        new BeeDriverResult.Message(message, BeeDriverResult.MessageKind.Error)
                    },
                    NodeFinishedMessages = Array.Empty<NodeFinishedMessage>()
                };
            }
        }
    }

    /// <summary>
    /// Provide invokes the stored delegate directly, so a status message must be set, or
    /// GenerateStatusFunc assigned, before Status is read.
    /// </summary>
    class StatusProvider
    {
        public ActiveBuildStatus Provide() {return GenerateStatusFunc();}
        internal Func<ActiveBuildStatus> GenerateStatusFunc { get; set; }
        public void SetStatusMessage(string msg) => GenerateStatusFunc = () => new ActiveBuildStatus(msg, null);
    }

    /// <summary>
    /// Status is recomputed from the provider on every read, so it reflects the latest
    /// SetStatusMessage.
    /// </summary>
    public class ActiveBuild
    {
        public Task<BeeDriverResult> TaskObject { get; set; }
        public ActiveBuildStatus Status => CurrentStatusProvider.Provide();
        internal StatusProvider CurrentStatusProvider { get; set; }
    }

    /// <summary>
    /// Every message starts with "Internal build system error. ", and AwaitAndCatchExceptions shows
    /// only this message, not a stack trace.
    /// </summary>
    class BeeDriverException : Exception
    {
        public BeeDriverException(string problem) : base("Internal build system error. " + problem)
        {
        }
    }

    /// <summary>
    /// The property defaults let the failure paths set only a few members and still return empty
    /// arrays, empty output data and a completed profile task yielding null; those paths leave
    /// BuildRequest and DagJsonFile null.
    /// </summary>
    public sealed class BeeDriverResult
    {
        public BuildRequest BuildRequest { get; internal set; }

        public NodeFinishedMessage[] NodeFinishedMessages { get; internal set; } = Array.Empty<NodeFinishedMessage>();

        public Message[] BeeDriverMessages { get; internal set; } = Array.Empty<Message>();
        public ObjectsFromDisk DataFromBuildProgram { get; internal set; } = new ObjectsFromDisk(null);

        public bool Success { get; internal set; }

        public string DagJsonFile { get; internal set; }

        public Task<string> ProfileOutputWritingTask { get; set; } = Task.FromResult<string>(null);

        public enum MessageKind
        {
            Warning,
            Error
        }

        public sealed class Message
        {
            public Message(string text, MessageKind kind)
            {
                Text = text;
                Kind = kind;
            }

            public string Text { get; }
            public MessageKind Kind { get; }

            public override string ToString()
            {
                return $"{Kind}: {Text}";
            }
        }

        public override string ToString()
        {
            // Example: a failed result with one error "x" prints "Failed: " and then "Error: x" on
            // the next line.
            return (Success ? "Success" : "Failed") + ": \n" + BeeDriverMessages.Select(m => m.ToString()).SeparateWith("\n");
        }

        /// <summary>
        /// Counts nodes by exit code and prints every driver message. For up to
        /// maxFailedNodesToReport failed nodes it prints the annotation, the command line, the exit
        /// code, the rsp file contents resolved against ProjectRoot, and stdout.
        /// </summary>
        public void WriteSummary(TextWriter textWriter, int maxFailedNodesToReport = 1)
        {
            var failed = NodeFinishedMessages.Where(r => r.ExitCode != 0).ToArray();
            textWriter.WriteLine($"Build {(Success ? "succeeded" : "failed")} with {NodeFinishedMessages.Count(r => r.ExitCode == 0)} successful nodes and {failed.Length} failed ones");
            foreach (var message in BeeDriverMessages)
                textWriter.WriteLine($"{message.Kind}: {message.Text}");

            foreach (var nodeFinishedMessage in failed.Take(maxFailedNodesToReport))
            {
                textWriter.WriteLine("Annotation: " + nodeFinishedMessage.Node.Annotation);
                textWriter.WriteLine("Cmdline: " + nodeFinishedMessage.CmdLine);
                textWriter.WriteLine($"ExitCode: {nodeFinishedMessage.ExitCode}");
                if (nodeFinishedMessage.Node.RspFile != null)
                {
                    var rspPath = ((NPath) nodeFinishedMessage.Node.RspFile).MakeAbsolute(BuildRequest.ProjectRoot);
                    textWriter.WriteLine($"rsp at {rspPath}:");
                    textWriter.WriteLine(rspPath.FileExists() ? rspPath.ReadAllText() : "not found");
                }
                textWriter.WriteLine("Stdout: \n" + nodeFinishedMessage.Output);
            }
        }
    }
}
