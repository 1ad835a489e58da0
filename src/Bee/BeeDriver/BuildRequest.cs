/*
 * Gathers everything needed to run one build: the backend and build programs, target, DAG name,
 * failure and verification switches, profiler settings, state directory, project root and optional
 * source-file updaters. Named RPC callbacks are stored with their payload type, and
 * DataForBuildProgram holds deferred producers of extra objects. Only the producer delegates are
 * stored, so nothing is computed until a consumer invokes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Bee.BeeDriver2;
using Bee.BinLog;
using Bee.Serialization;

namespace Bee.BeeDriver
{
    public class BuildRequest
    {
        public SourceFileUpdatersResultHandler ProcessSourceFileUpdatersResult { get; set; }
        public SourceFileUpdaterBase[] SourceFileUpdaters { get; set; }
        public RunnableProgram BackendProgram { get; set; }
        public RunnableProgram BuildProgram { get; set; }
        public string Target { get; set; }
        public string DagName { get; set; }
        public bool ContinueBuildingAfterFirstFailure { get; set; }
        public bool DeferDagVerification { get; set; }
        public string ProfilerOutputFile { get; set; }
        public ProfilerMode ProfilerMode { get; set; }
        public string ProfilerProcessName { get; set; }
        public string BuildStateDirectory { get; set; }
        public string ProjectRoot { get; set; }
        /// <summary>
        /// Get-only and created once per request, so entries are added to this instance, for
        /// example through collection-initializer syntax.
        /// </summary>
        public DataForBuildProgram DataForBuildProgram { get; } = new DataForBuildProgram();
        
        internal Dictionary<string, RPCCallback> RPCCallbacks { get; } = new Dictionary<string, RPCCallback>();

        /// <summary>
        /// Starts unsignaled because the initial state passed is false.
        /// </summary>
        public readonly ManualResetEventSlim EventSetOnProcessedUntilCurrentEndOfBinLog = new ManualResetEventSlim(false);

        public bool PrintToStructuredLog { get; set; }

        /// <summary>
        /// Defaults to IPCConnection.Create; being a settable delegate, another factory can be
        /// swapped in.
        /// </summary>
        internal Func<IPCConnection> SetupIPCFunc { get; set; } = IPCConnection.Create;

        public void RegisterRPCCallback<T>(string name, Action<T> callback)
        {
            // The wrapper casts the object back to T, so invoking it with a payload of another
            // type throws InvalidCastException. Registering an existing name overwrites the
            // earlier entry.
            RPCCallbacks[name] = new RPCCallback(){ payloadType = typeof(T), callback = o => callback((T) o)};
        }

        internal struct RPCCallback
        {
            public Type payloadType;
            public Action<object> callback;
        }
    }
}

namespace Bee.BeeDriver
{
    public class DataForBuildProgram : IEnumerable
    {
        public List<Func<IEnumerable<object>>> Storage { get; } = new List<Func<IEnumerable<object>>>();
        /// <summary>
        /// Wraps a single-object producer into a sequence producer; func still runs only when the
        /// outer delegate is invoked, yielding a one-element array.
        /// </summary>
        public void Add(Func<object> func) => Add(() => new[] {func()});
        public void Add(Func<IEnumerable<object>> func) => Storage.Add(func);

        /// <summary>
        /// Enumerates the stored delegates, not their results. Together with the Add overloads,
        /// implementing IEnumerable is what permits collection-initializer syntax.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Storage.GetEnumerator();
        }
    }
}
