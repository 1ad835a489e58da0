/*
 * Launches external programs and tracks their runs. RunnableProgram.Start delegates to the
 * subclass's StartImpl and records every returned RunningProgram in StartedPrograms. Subclasses of
 * RunningProgram report exit through HasExited or WaitForExitAsync. The base class times the run
 * from construction onward. Subclasses call PrintToStdoutIfRequired with the final Result, which
 * prints according to the StdOutMode flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Bee.BeeDriver
{
    public abstract class RunnableProgram
    {
        protected abstract RunningProgram StartImpl(string workingDirectory, string[] arguments, Dictionary<string, string> envVars);

        /// <summary>
        /// A null envVars is passed on unchanged to StartImpl.
        /// </summary>
        public RunningProgram Start(string workingDirectory, string[] arguments, Dictionary<string, string> envVars = null)
        {
            var p = StartImpl(workingDirectory, arguments, envVars);
            StartedPrograms.Add(p);
            return p;
        }

        internal readonly List<RunningProgram> StartedPrograms = new List<RunningProgram>();
    }

    public abstract class RunningProgram
    {
        private readonly Stopwatch _stopWatch;
        private StdOutMode _stdOutMode;

        public abstract bool HasExited(out Result result);
        public abstract Task<Result> WaitForExitAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The stopwatch starts here, so the reported duration covers the whole run from
        /// construction.
        /// </summary>
        protected RunningProgram(StdOutMode stdoutMode)
        {
            _stdOutMode = stdoutMode;
            _stopWatch = new Stopwatch();
            _stopWatch.Start();
        }
        
        protected void PrintToStdoutIfRequired(Result result)
        {
            // Flags are tested independently. For example, a value of 6 prints both the exit-code
            // line and the captured output.
            if(_stdOutMode.HasFlag(StdOutMode.LogStartArgumentsAndExitcode))
                Console.WriteLine($"ExitCode: {result.ExitCode} Duration: {NicelyFormatted(_stopWatch.Elapsed)}");
            if (_stdOutMode.HasFlag(StdOutMode.LogStdOutOnFinish))
            {
                // Any exception thrown while writing the output is caught and reported as a line
                // of text, so it does not escape this method.
                try
                {
                    Console.Write(result.Output);
                    Console.WriteLine();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Failed to print build output: {e}");
                }
            }
        }
        
        private static string NicelyFormatted(TimeSpan timeSpan)
        {
            // Worked examples: 3.25s gives "3s250ms", 45.7s gives "45s", 125s gives "2m:05s", and
            // 3725s gives "1h:02m:05s". TotalHours is truncated, not rounded.
            if (timeSpan.TotalSeconds < 10) return $"{timeSpan.Seconds}s{timeSpan.Milliseconds}ms";
            if (timeSpan.TotalMinutes < 1)  return $"{timeSpan.Seconds}s";
            if (timeSpan.TotalHours < 1)    return $"{timeSpan.Minutes}m:{timeSpan.Seconds:D2}s";
            return $"{(int) timeSpan.TotalHours}h:{timeSpan.Minutes:D2}m:{timeSpan.Seconds:D2}s";
        }
        
        public class Result
        {
            public int ExitCode { get; set; }
            public string Output { get; set; }
        }
    }
    
    [Flags]
    public enum StdOutMode
    {
        Off = 0,
        Stream = 1,
        LogStartArgumentsAndExitcode = 2,
        LogStdOutOnFinish = 4
    }
}
