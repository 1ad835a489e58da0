using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

// Trace events follow the Chrome trace-event format, with "ts" and "dur" in microseconds since the
// Unix epoch, so that events of several processes line up. A .traceevents file holds such events
// as JSON objects, each followed by a comma:
//   {"name":"compile","ph":"X","ts":1700000000000000,"dur":1500,"pid":42,"tid":0},
// so that its text splices as it is into the "traceEvents" array of the file that Write makes.
namespace Bee.Core
{
    internal class TinyProfiler2
    {
        readonly object _lock = new object();
        readonly List<(string name, int tid, long start, long end)> _sections = new List<(string, int, long, long)>();
        readonly List<string> _trackNames = new List<string>();
        readonly List<Task<string>> _externalTraceEventsFiles = new List<Task<string>>();
        readonly Track _mainTrack;

        public TinyProfiler2()
        {
            _mainTrack = SetupNewTrack("Main");
        }

        internal static long Now => (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;

        public IDisposable Section(string name) => _mainTrack.Section(name);

        public Track SetupNewTrack(string name)
        {
            lock (_lock)
            {
                _trackNames.Add(name);
                return new Track(this, _trackNames.Count - 1);
            }
        }

        public void AddExternalTraceEventsFile(string path) => AddExternalTraceEventsFile(Task.FromResult(path));

        public void AddExternalTraceEventsFile(Task<string> path)
        {
            lock (_lock)
                _externalTraceEventsFiles.Add(path);
        }

        internal void AddSection(string name, int threadId, long start, long end)
        {
            lock (_lock)
                _sections.Add((name, threadId, start, end));
        }

        // Writes one JSON trace: the sections of every track, the events of each external file
        // that exists (waiting for the paths still to come), and last the names as metadata.
        public void Write(string path, ChromeTraceOptions options)
        {
            var output = new StringBuilder("{\"traceEvents\":[\n");
            string[] trackNames;
            Task<string>[] externalFiles;
            lock (_lock)
            {
                foreach (var (name, tid, start, end) in _sections)
                    output.Append(JsonSerializer.Serialize(new { name, ph = "X", ts = start, dur = end - start, pid = options.ProcessId, tid })).Append(",\n");
                trackNames = _trackNames.ToArray();
                externalFiles = _externalTraceEventsFiles.ToArray();
            }

            foreach (var file in externalFiles.Select(t => t.Result).Where(File.Exists))
                output.Append(File.ReadAllText(file));

            var metadata = new List<object>
            {
                new { name = "process_name", ph = "M", pid = options.ProcessId, args = new { name = options.ProcessName } },
                new { name = "process_sort_index", ph = "M", pid = options.ProcessId, args = new { sort_index = options.ProcessSortIndex } },
            };
            metadata.AddRange(trackNames.Select((name, tid) => new { name = "thread_name", ph = "M", pid = options.ProcessId, tid, args = new { name } }));
            output.Append(string.Join(",\n", metadata.Select(m => JsonSerializer.Serialize(m))));
            output.Append("\n]}\n");
            File.WriteAllText(path, output.ToString());
        }
    }

    internal class Track
    {
        readonly TinyProfiler2 _profiler;
        readonly int _threadId;

        internal Track(TinyProfiler2 profiler, int threadId)
        {
            _profiler = profiler;
            _threadId = threadId;
        }

        public IDisposable Section(string name) => new SectionScope(this, name);

        public T Section<T>(string name, Func<T> func)
        {
            using (Section(name))
                return func();
        }

        sealed class SectionScope : IDisposable
        {
            readonly Track _track;
            readonly string _name;
            readonly long _start = TinyProfiler2.Now;

            public SectionScope(Track track, string name)
            {
                _track = track;
                _name = name;
            }

            public void Dispose() => _track._profiler.AddSection(_name, _track._threadId, _start, TinyProfiler2.Now);
        }
    }

    internal class ChromeTraceOptions
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public int ProcessSortIndex { get; set; }
    }
}
