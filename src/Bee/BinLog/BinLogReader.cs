using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// The binlog that the backend writes to the client-to-host pipe is a sequence of messages, each an
// opcode byte, an int with the payload's length in bytes, and the payload. An int is 4 bytes,
// big-endian; a string is an int byte count and that many UTF-8 bytes, with -1 for null; a node is
// four strings: annotation, display name, response file, profiler output file. Payloads:
//   1 BuildStarted   int highest thread id (every thread index is below it), int nodes queued
//   2 NodeStarted    int thread index, int start index, node
//   3 NodeFinished   int thread index, node, int exit code, string command line, string output
//   4 NodeUpToDate   nothing: the backend found a queued node up to date
//   5 BuildFinished  int BuildResult
//   6 RPCAction      string action, string data, int node index
// On the host-to-client pipe the driver sends IpcOpcode bytes: DagReady alone; RPCResult with the
// node index, or on failure -1 and a string with the error text.
namespace Bee.BinLog
{
    public delegate void MessageHandler<T>(in T message);

    public class BinLogReader
    {
        byte[] _buffer = new byte[64 * 1024];
        int _length;

        public event MessageHandler<BuildStartedMessage> OnBuildStarted;
        public event MessageHandler<NodeStartedMessage> OnNodeStarted;
        public event MessageHandler<NodeFinishedMessage> OnNodeFinished;
        public event MessageHandler<BuildFinishedMessage> OnBuildFinished;
        public event MessageHandler<RPCActionMessage> OnRPCAction;

        public int TotalNodesQueued { get; private set; }
        public int TotalNodesFinishedToUpToDate { get; private set; }

        // True when it stopped because cancellation was requested, false when the stream has ended.
        public async Task<bool> ReadStreamUntilEndAsync(Func<byte[], int, int, CancellationToken, Task<int>> read, Func<string, IDisposable> section, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_length == _buffer.Length)
                    Array.Resize(ref _buffer, _buffer.Length * 2);
                int count;
                using (section("ReadAsync"))
                    count = await read(_buffer, _length, _buffer.Length - _length, cancellationToken).ConfigureAwait(false);
                if (count == 0)
                    return false;
                _length += count;
                using (section("ProcessMessages"))
                    ProcessMessages();
            }
            return true;
        }

        void ProcessMessages()
        {
            var start = 0;
            while (_length - start >= 5)
            {
                var payload = new Cursor(_buffer, start + 1);
                var payloadLength = payload.Int();
                if (_length - start - 5 < payloadLength)
                    break;
                Dispatch(_buffer[start], payload);
                start += 5 + payloadLength;
            }
            Buffer.BlockCopy(_buffer, start, _buffer, 0, _length - start);
            _length -= start;
        }

        void Dispatch(byte opcode, Cursor payload)
        {
            switch (opcode)
            {
                case 1:
                    var buildStarted = new BuildStartedMessage { HighestThreadId = payload.Int() };
                    TotalNodesQueued += payload.Int();
                    OnBuildStarted?.Invoke(in buildStarted);
                    break;
                case 2:
                    var nodeStarted = new NodeStartedMessage { ThreadIndex = payload.Int(), StartIndex = payload.Int(), Node = payload.Node() };
                    OnNodeStarted?.Invoke(in nodeStarted);
                    break;
                case 3:
                    var nodeFinished = new NodeFinishedMessage { ThreadIndex = payload.Int(), Node = payload.Node(), ExitCode = payload.Int(), CmdLine = payload.String(), Output = payload.String() };
                    TotalNodesFinishedToUpToDate++;
                    OnNodeFinished?.Invoke(in nodeFinished);
                    break;
                case 4:
                    TotalNodesFinishedToUpToDate++;
                    break;
                case 5:
                    var buildFinished = new BuildFinishedMessage { Result = (BuildResult)payload.Int() };
                    OnBuildFinished?.Invoke(in buildFinished);
                    break;
                case 6:
                    var rpcAction = new RPCActionMessage { Action = payload.String(), Data = payload.String(), NodeIndex = payload.Int() };
                    OnRPCAction?.Invoke(in rpcAction);
                    break;
            }
        }

        class Cursor
        {
            readonly byte[] _bytes;
            int _position;

            public Cursor(byte[] bytes, int position)
            {
                _bytes = bytes;
                _position = position;
            }

            public int Int()
            {
                _position += 4;
                return (_bytes[_position - 4] << 24) | (_bytes[_position - 3] << 16) | (_bytes[_position - 2] << 8) | _bytes[_position - 1];
            }

            public string String()
            {
                var length = Int();
                if (length < 0)
                    return null;
                _position += length;
                return Encoding.UTF8.GetString(_bytes, _position - length, length);
            }

            public Node Node() => new Node { Annotation = String(), DisplayName = String(), RspFile = String(), ProfilerOutput = String() };
        }
    }
}
