// A stand-in for the backend program, which can't be had here. It reads the build graph that the
// build program writes, runs its nodes one at a time, and talks to the driver over the two named
// pipes: the binlog (laid out at the top of src/Bee/BinLog/BinLogReader.cs) to the driver, DagReady
// and RPC results from it.
//
// The graph JSON that the build program writes, and that --dagfilejson names:
//   { "Files": ["the files the graph was made from"],
//     "Nodes": [{ "Annotation": "out/a.txt", "DisplayName": "Upper-casing a.txt",
//                 "Action": "a shell command, run with sh -c in the project root",
//                 "Inputs": ["a.txt"], "Outputs": ["out/a.txt"], "Dependencies": ["annotations"],
//                 "RspFile": "optional", "RspContents": "written to RspFile before the action runs",
//                 "ProfilerOutput": "optional trace events file that the action writes",
//                 "RPCAction": "optional: the node asks the driver to run this", "RPCData": "its data" }] }
// The graph file at --dagfile is the same JSON with "Hashes": the content hash of each of Files.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Bee.BinLog;

class Graph
{
    public string[] Files { get; set; } = Array.Empty<string>();
    public GraphNode[] Nodes { get; set; } = Array.Empty<GraphNode>();
    public Dictionary<string, string> Hashes { get; set; } = new Dictionary<string, string>();
}

class GraphNode
{
    public string Annotation { get; set; }
    public string DisplayName { get; set; }
    public string Action { get; set; }
    public string[] Inputs { get; set; } = Array.Empty<string>();
    public string[] Outputs { get; set; } = Array.Empty<string>();
    public string[] Dependencies { get; set; } = Array.Empty<string>();
    public string RspFile { get; set; }
    public string RspContents { get; set; }
    public string ProfilerOutput { get; set; }
    public string RPCAction { get; set; }
    public string RPCData { get; set; }
}

static class Program
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    static readonly TaskCompletionSource _dagReady = new TaskCompletionSource();
    static readonly object _lock = new object();
    static TaskCompletionSource<string> _rpcReply;
    static Process _runningNode;
    static Stream _toHost;

    static int Main(string[] args)
    {
        string dagFile = null, dagFileJson = null, profile = null, target = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--dagfile="))
                dagFile = arg.Substring("--dagfile=".Length);
            else if (arg.StartsWith("--dagfilejson="))
                dagFileJson = arg.Substring("--dagfilejson=".Length);
            else if (arg.StartsWith("--profile="))
                profile = arg.Substring("--profile=".Length);
            else if (!arg.StartsWith("--"))
                target = arg;
        }

        var toHost = new NamedPipeClientStream(".", Environment.GetEnvironmentVariable("IPC_CHANNEL_IDENTIFIER_CTH"), PipeDirection.Out);
        var fromHost = new NamedPipeClientStream(".", Environment.GetEnvironmentVariable("IPC_CHANNEL_IDENTIFIER_HTC"), PipeDirection.In);
        toHost.Connect();
        fromHost.Connect();
        _toHost = toHost;
        new System.Threading.Thread(() => ListenToHost(fromHost)) { IsBackground = true }.Start();

        if (args.Contains("--defer-dag-verification"))
            _dagReady.Task.Wait();

        Graph graph;
        if (dagFileJson != null)
        {
            graph = JsonSerializer.Deserialize<Graph>(File.ReadAllText(dagFileJson), Options);
            graph.Hashes = graph.Files.ToDictionary(f => f, Hash);
            File.WriteAllText(dagFile, JsonSerializer.Serialize(graph, Options));
        }
        else
        {
            graph = File.Exists(dagFile) ? JsonSerializer.Deserialize<Graph>(File.ReadAllText(dagFile), Options) : null;
            if (graph == null || graph.Hashes.Any(h => Hash(h.Key) != h.Value))
            {
                Send(5, (int)BuildResult.BuildProgramNeedsToRun);
                return 0;
            }
        }

        var byAnnotation = graph.Nodes.ToDictionary(n => n.Annotation);
        var queued = new List<GraphNode>();
        void Queue(GraphNode node)
        {
            if (queued.Contains(node))
                return;
            foreach (var dependency in node.Dependencies)
                Queue(byAnnotation[dependency]);
            queued.Add(node);
        }
        foreach (var node in target == null ? graph.Nodes : new[] { byAnnotation[target] })
            Queue(node);

        Send(1, 1, queued.Count);
        var failed = new HashSet<string>();
        var traceEvents = new StringBuilder();
        var startIndex = 0;
        foreach (var node in queued)
        {
            if (failed.Count > 0 && !args.Contains("--continue-on-failure"))
                break;
            // A node that depends on a failed one does not run, and nor does any node that needs it.
            if (node.Dependencies.Any(failed.Contains))
            {
                failed.Add(node.Annotation);
                continue;
            }
            if (node.Outputs.Length > 0 && node.Outputs.All(o => File.Exists(o) && node.Inputs.All(i => File.GetLastWriteTimeUtc(i) <= File.GetLastWriteTimeUtc(o))))
            {
                Send(4);
                continue;
            }

            var profilerOutput = node.ProfilerOutput == null ? null : Path.GetFullPath(node.ProfilerOutput);
            object[] nodeFields = { node.Annotation, node.DisplayName, node.RspFile, profilerOutput };
            Send(2, new object[] { 0, startIndex++ }.Concat(nodeFields).ToArray());
            var start = Now;
            if (node.RspFile != null)
                File.WriteAllText(node.RspFile, node.RspContents);
            var (exitCode, output) = node.RPCAction != null ? CallHost(node, Array.IndexOf(graph.Nodes, node)) : RunAction(node.Action);
            if (exitCode != 0)
            {
                failed.Add(node.Annotation);
                foreach (var o in node.Outputs)
                    File.Delete(o);
            }
            traceEvents.Append(JsonSerializer.Serialize(new { name = node.Annotation, ph = "X", ts = start, dur = Now - start, pid = Environment.ProcessId, tid = 0 })).Append(",\n");
            Send(3, new object[] { 0 }.Concat(nodeFields).Concat(new object[] { exitCode, node.RPCAction ?? node.Action, output }).ToArray());
        }

        if (profile != null)
            File.WriteAllText(profile, traceEvents.ToString());
        Send(5, (int)(failed.Count == 0 ? BuildResult.FinishedSuccessfully : BuildResult.Failed));
        return 0;
    }

    static long Now => (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;

    static string Hash(string file) => File.Exists(file) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) : "";

    static (int, string) RunAction(string action)
    {
        var startInfo = new ProcessStartInfo("sh") { RedirectStandardOutput = true, RedirectStandardInput = true };
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add("exec 2>&1; " + action);
        Process process;
        lock (_lock)
            _runningNode = process = Process.Start(startInfo);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // The driver answers with the node index, or with -1 and the error text when the action failed.
    static (int, string) CallHost(GraphNode node, int nodeIndex)
    {
        _rpcReply = new TaskCompletionSource<string>();
        Send(6, node.RPCAction, node.RPCData, nodeIndex);
        var error = _rpcReply.Task.Result;
        return error == null ? (0, "") : (1, error);
    }

    static void ListenToHost(Stream fromHost)
    {
        try
        {
            int opcode;
            while ((opcode = fromHost.ReadByte()) != -1)
            {
                if (opcode == (byte)IpcOpcode.DagReady)
                    _dagReady.TrySetResult();
                else if (opcode == (byte)IpcOpcode.RPCResult)
                    _rpcReply.TrySetResult(ReadInt(fromHost) == -1 ? Encoding.UTF8.GetString(ReadBytes(fromHost, ReadInt(fromHost))) : null);
            }
        }
        catch (IOException)
        {
        }
        // The driver closed the pipes: end the running node and exit at once.
        lock (_lock)
        {
            try
            {
                _runningNode?.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
            Environment.Exit(1);
        }
    }

    static byte[] ReadBytes(Stream stream, int count)
    {
        var bytes = new byte[count];
        stream.ReadExactly(bytes);
        return bytes;
    }

    static int ReadInt(Stream stream) => BinaryPrimitives.ReadInt32BigEndian(ReadBytes(stream, 4));

    // Writes one binlog message; each field is an int or a string.
    static void Send(byte opcode, params object[] fields)
    {
        var payload = new MemoryStream();
        foreach (var field in fields)
        {
            if (field is int value)
                WriteInt(payload, value);
            else if (field == null)
                WriteInt(payload, -1);
            else
            {
                var bytes = Encoding.UTF8.GetBytes((string)field);
                WriteInt(payload, bytes.Length);
                payload.Write(bytes);
            }
        }
        var message = new MemoryStream();
        message.WriteByte(opcode);
        WriteInt(message, (int)payload.Length);
        payload.WriteTo(message);
        _toHost.Write(message.ToArray());
        _toHost.Flush();
    }

    static void WriteInt(Stream stream, int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }
}
