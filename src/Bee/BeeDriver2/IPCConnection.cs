/*
 * Creates a pair of asynchronous named-pipe servers, one that only writes (host to client) and one
 * that only reads (client to host), and wraps each behind the read and write pipe interfaces. The
 * pipe names are also handed out as environment variables so that a process started with them can
 * find and connect to both ends. Names combine a process-wide prefix, built lazily on the first
 * call, with a static counter, so successive Create calls in one process get different pipe pairs.
 * Dispose closes both servers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.BuildSystem.Interface;

namespace Bee.BeeDriver2
{
    // This is an abstraction to facilitate direct IPC over a pair of named pipes.
    internal class IPCConnection : IDisposable
    {
        public virtual IWritePipe WritePipe { get; private set; }
        public virtual IReadPipe ReadPipe { get; private set; }

        private static int s_CreationCount = 0;

        public static IPCConnection Create()
        {
            // On Unix both buffer sizes passed below are 0; elsewhere 20480 becomes the out buffer
            // of the host-to-client pipe and the in buffer of the client-to-host pipe.
            var size = (Environment.OSVersion.Platform == PlatformID.Unix ? 0 : 20480); 

            // With prefix "ipc_1234" and counter 0 this gives "ipc_1234_htc_0" and
            // "ipc_1234_cth_0"; on Unix the prefix also carries the temp directory path.
            string pipeNameHostToClient = $"{PipePrefix.Value}_htc_{s_CreationCount}";
            string pipeNameClientToHost = $"{PipePrefix.Value}_cth_{s_CreationCount}";
            // Incremented only after both names are built, so the pair shares one index and the
            // next call uses 1.
            s_CreationCount++;


            // One allowed server instance per name, so each pipe accepts a single client.
            var htcServer =
                new NamedPipeServerStream(pipeNameHostToClient, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, size);
            var cthServer =
                new NamedPipeServerStream(pipeNameClientToHost, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, size, 0);

            return new IPCConnection
            {
                WritePipe = new WrappedNamedServerStream(htcServer),
                ReadPipe = new WrappedNamedServerStream(cthServer),

                EnvironmentVarsForStartingProcess = new Dictionary<string, string>
                {
                    { "IPC_CHANNEL_IDENTIFIER_HTC", pipeNameHostToClient },
                    { "IPC_CHANNEL_IDENTIFIER_CTH", pipeNameClientToHost }
                }
            };
        }

        /// <summary>
        /// One class serves both interfaces; whether reads or writes work depends on the
        /// PipeDirection of the wrapped stream.
        /// </summary>
        private class WrappedNamedServerStream : IReadPipe, IWritePipe
        {
            private readonly NamedPipeServerStream _stream;

            public WrappedNamedServerStream(NamedPipeServerStream stream)
            {
                _stream = stream;
            }

            public Task WaitForConnectionAsync(CancellationToken cancellationToken)
            {
                return _stream.WaitForConnectionAsync(cancellationToken);
            }

            public Task WriteAsync(byte[] buf, int start, int length, CancellationToken cancellationToken)
            {
                return _stream.WriteAsync(buf, start, length, cancellationToken);
            }

            public Task<int> ReadAsync(byte[] buf, int start, int length, CancellationToken cancellationToken)
            {
                return _stream.ReadAsync(buf, start, length, cancellationToken);
            }

            public Stream AsStream()
            {
                return _stream;
            }

            public void Disconnect()
            {
                _stream.Disconnect();
            }

            public void Dispose()
            {
                _stream?.Dispose();
            }

        }

        // On Unix the prefix lives in a temp directory. It's important that this prefix not exceed 104 characters.
        private static readonly Lazy<string> PipePrefix = new Lazy<string>(() =>
        {
            // Including the process id keeps names from different processes apart.
            var prefix = $"ipc_{Process.GetCurrentProcess().Id}";
            string result;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Because of the Lazy, the temp directory is created once per process, on first
                // use of the prefix.
                result = $"{CreateTempDirectory()}/{prefix}";
            }
            else
            {
                result = prefix;
            }

            return result;
        });

        private static string CreateTempDirectory()
        {
            // A random file name gives a fresh directory under the temp path, created before any
            // pipe name refers to it.
            var newDir = Path.GetTempPath() + "/" + Path.GetRandomFileName();
            Directory.CreateDirectory(newDir);
            return newDir;
        }

        public Dictionary<string, string> EnvironmentVarsForStartingProcess { get; private set; }

        public void Dispose()
        {
            // Null-conditional because both pipes stay null when the object is built without
            // Create.
            WritePipe?.Dispose();
            ReadPipe?.Dispose();
        }
    }
}
