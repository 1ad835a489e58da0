/*
 * Defines the values that the binlog reader builds from each incoming message, and the bytes the
 * driver sends back to the backend.
 */
namespace Bee.BinLog
{
    /// <summary>
    /// Numbered from 0 in declaration order; the int in a BuildFinished message is cast directly to
    /// this enum, so reordering these values changes what each one means.
    /// </summary>
    public enum BuildResult
    {
        FinishedSuccessfully,
        Failed,
        /// <summary>
        /// The backend reports this when the graph file is missing, or when a hashed file has
        /// changed.
        /// </summary>
        BuildProgramNeedsToRun,
        Incomplete
    }

    // The bytes that the driver sends the backend on the host-to-client pipe.
    public enum IpcOpcode : byte
    {
        DagReady = 1,
        RPCResult = 2
    }

    public class Node
    {
        public string Annotation { get; set; }
        public string DisplayName { get; set; }
        public string RspFile { get; set; }
        public string ProfilerOutput { get; set; }
    }

    public struct BuildStartedMessage
    {
        public int HighestThreadId { get; set; }
    }

    public struct NodeStartedMessage
    {
        public int ThreadIndex { get; set; }
        /// <summary>
        /// Counts started nodes from 0, in the order they start.
        /// </summary>
        public int StartIndex { get; set; }
        public Node Node { get; set; }
    }

    public struct NodeFinishedMessage
    {
        public int ThreadIndex { get; set; }
        public Node Node { get; set; }
        public int ExitCode { get; set; }
        public string CmdLine { get; set; }
        public string Output { get; set; }
    }

    public struct BuildFinishedMessage
    {
        public BuildResult Result { get; set; }
    }

    public struct RPCActionMessage
    {
        public string Action { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// The node's position in the graph's Nodes array.
        /// </summary>
        public int NodeIndex { get; set; }
    }
}
