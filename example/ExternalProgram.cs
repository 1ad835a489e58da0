/*
 * Runs a child process for the driver and collects its standard output and standard error as one
 * text. ExternalProgram builds the command line and environment and starts the process.
 * ExternalRunningProgram attaches a line handler to each stream before it starts reading them, and
 * only then starts the task that waits for exit. That task is the one result shared by HasExited
 * and WaitForExitAsync. Lines from both streams go into one buffer under a lock, because the two
 * events can fire on different threads.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bee.BeeDriver;

namespace Example
{
    // Starts a real process for the driver: the program, its leading arguments, then the driver's.
    public class ExternalProgram : RunnableProgram
    {
        readonly string _fileName;
        readonly string _leadingArguments;

        public ExternalProgram(string fileName, string leadingArguments)
        {
            _fileName = fileName;
            _leadingArguments = leadingArguments;
        }

        protected override RunningProgram StartImpl(string workingDirectory, string[] arguments, Dictionary<string, string> envVars)
        {
            // The leading arguments go first, then the driver's arguments, each joined by a single
            // space; for example, leading "\"x.dll\"" and arguments ["a", "b"] give "\"x.dll\" a
            // b".
            var startInfo = new ProcessStartInfo(_fileName, string.Join(" ", arguments.Prepend(_leadingArguments)))
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // A null map adds nothing, and each entry replaces any inherited variable of the same
            // name.
            foreach (var envVar in envVars ?? new Dictionary<string, string>())
                startInfo.Environment[envVar.Key] = envVar.Value;
            return new ExternalRunningProgram(Process.Start(startInfo));
        }
    }

    class ExternalRunningProgram : RunningProgram
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();
        readonly Task<Result> _exited;

        public ExternalRunningProgram(Process process) : base(StdOutMode.LogStartArgumentsAndExitcode)
        {
            _process = process;
            _process.OutputDataReceived += (_, e) => Append(e.Data);
            _process.ErrorDataReceived += (_, e) => Append(e.Data);
            // Reading starts only once both handlers are attached, so no early line is missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // This is started last, so it waits on a process whose streams are already being
            // drained.
            _exited = WaitForExitAndOutputAsync();
        }

        void Append(string line)
        {
            // A null line marks the end of a stream, so it is dropped rather than stored as an
            // empty line.
            if (line == null)
                return;
            lock (_output)
                _output.AppendLine(line);
        }

        async Task<Result> WaitForExitAndOutputAsync()
        {
            // Returns once the process has exited and both streams have been read to their end.
            await _process.WaitForExitAsync().ConfigureAwait(false);
            Result result;
            // The lock keeps the snapshot from interleaving with a handler that is still
            // appending.
            lock (_output)
                result = new Result { ExitCode = _process.ExitCode, Output = _output.ToString() };
            PrintToStdoutIfRequired(result);
            return result;
        }

        public override bool HasExited(out Result result)
        {
            // This reads Result only once the task has completed, so it never blocks; while the
            // process runs, result is null.
            result = _exited.IsCompleted ? _exited.Result : null;
            return _exited.IsCompleted;
        }

        /// <summary>
        /// Cancelling ends only this wait; the process and the shared task carry on.
        /// </summary>
        public override Task<Result> WaitForExitAsync(CancellationToken cancellationToken = default) => _exited.WaitAsync(cancellationToken);
    }
}
