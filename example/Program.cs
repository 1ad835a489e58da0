/*
 * Acts as either the driver's client or the build program, depending on the argument count. Given
 * a folder, it requests a build and prints the status each time its text changes. It polls every
 * 100 ms, or sooner when the build ends. Then it prints the summary and the files the build
 * program reported, and waits for the profile to be written before it exits. Given three
 * arguments, as when the driver starts it, it turns the FileList input into a graph JSON and
 * writes its own FileList of outputs beside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bee.BeeDriver;
using Bee.Serialization;

namespace Example
{
    // The build program's input data (the folder's .txt files) and its output data (the files it builds).
    public class FileList
    {
        /// <summary>
        /// Input holds sorted .txt names in the project root; output holds the out/ paths built
        /// from them, plus out/all.txt.
        /// </summary>
        public string[] Files { get; set; }
    }

    // Builds a folder: upper-cases each of its .txt files into out/, and joins them into out/all.txt.
    // The driver starts this program again, with three arguments, as the build program.
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The driver starts this same assembly as the build program, with the graph path first
            // and the input data path second; the third argument is not read.
            if (args.Length == 3)
                return WriteGraph(args[0], args[1]);

            var activeBuild = BeeDriver.BuildAsync(RequestFor(args[0]));
            string lastStatus = null;
            while (true)
            {
                var status = activeBuild.Status;
                // For example, with Progress (3, 5) the text is "description (3/5)"; when Progress
                // is null, there is no suffix.
                var text = status.Description + (status.Progress is { } p ? $" ({p.finishedOrUpToDate}/{p.queued})" : "");
                if (text != lastStatus)
                    Console.WriteLine(lastStatus = text);
                // Completion is checked after printing, so the final status is shown once before
                // the loop ends.
                if (activeBuild.TaskObject.IsCompleted)
                    break;
                // Wakes on completion or after 100 ms, whichever comes first; a faulted build
                // surfaces at the await below, not here.
                await Task.WhenAny(activeBuild.TaskObject, Task.Delay(100)).ConfigureAwait(false);
            }

            var result = await activeBuild.TaskObject.ConfigureAwait(false);
            result.WriteSummary(Console.Out);
            // When the build program sent back no FileList, the cast gives null and no file is
            // listed.
            foreach (var file in (result.DataFromBuildProgram.Get(typeof(FileList)) as FileList)?.Files ?? Array.Empty<string>())
                Console.WriteLine(file);
            // Waiting here keeps the process alive until the profile file is fully written.
            await result.ProfileOutputWritingTask.ConfigureAwait(false);
            return result.Success ? 0 : 1;
        }

        public static BuildRequest RequestFor(string folder)
        {
            var root = Path.GetFullPath(folder);
            // Both programs run under dotnet with a quoted assembly path as their leading
            // argument, and build state lives under the project root.
            var request = new BuildRequest
            {
                BackendProgram = new ExternalProgram("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "BackendStandIn.dll")}\""),
                BuildProgram = new ExternalProgram("dotnet", $"\"{typeof(Program).Assembly.Location}\""),
                BuildStateDirectory = Path.Combine(root, "build-state"),
                ProjectRoot = root,
                DagName = "example"
            };
            // The factory runs only when the data is needed; sorting keeps the graph the same from
            // run to run for the same files.
            request.DataForBuildProgram.Add(() => new FileList { Files = Directory.GetFiles(root, "*.txt").Select(Path.GetFileName).Order().ToArray() });
            return request;
        }

        static int WriteGraph(string graphJson, string inputData)
        {
            var files = ((FileList)new ObjectsFromDisk(inputData).Get(typeof(FileList))).Files;
            // With no files, the graph still gets the joining node, with no inputs.
            if (files.Length == 0)
                Console.WriteLine("warning: there is no .txt file to build");
            var outputs = files.Select(f => $"out/{f}").ToArray();
            // Each node's annotation equals its output path, which lets the joining node name
            // these nodes as dependencies by their outputs.
            var nodes = files.Select(f => new { Annotation = $"out/{f}", DisplayName = $"Upper-casing {f}", Action = $"mkdir -p out && tr a-z A-Z < '{f}' > 'out/{f}'", Inputs = new[] { f }, Outputs = new[] { $"out/{f}" } }).ToList<object>();
            // For a.txt and b.txt, the action is "cat 'out/a.txt' 'out/b.txt' > out/all.txt", and
            // it depends on both upper-casing nodes.
            nodes.Add(new { Annotation = "all", DisplayName = "Joining the outputs", Action = $"mkdir -p out && cat {string.Join(" ", outputs.Select(o => $"'{o}'"))} > out/all.txt", Inputs = outputs, Outputs = new[] { "out/all.txt" }, Dependencies = outputs });
            // The input data file is listed in Files, so the backend treats the graph as stale
            // once that file's hash changes.
            File.WriteAllText(graphJson, JsonSerializer.Serialize(new { Files = new[] { inputData }, Nodes = nodes }));

            var outputData = new ObjectsToDisk();
            outputData.Add(typeof(FileList), new FileList { Files = outputs.Append("out/all.txt").ToArray() });
            // For example, graph.json gets graph.outputdata next to it.
            outputData.Write(Path.ChangeExtension(graphJson, ".outputdata"));
            return 0;
        }
    }
}
