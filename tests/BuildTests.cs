using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bee.BinLog;
using Bee.Serialization;
using Example;
using Xunit;

namespace Bee.BeeDriver.Tests
{
    // Each test builds a folder of its own through the example's process runner and the backend stand-in.
    public class BuildTests : IDisposable
    {
        readonly string _root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_root, true);

        string PathOf(string name) => Path.Combine(_root, name);

        // Waits for the profile too, which the default ProfilerMode writes into the build state directory.
        static async Task<BeeDriverResult> Build(BuildRequest request)
        {
            var result = await BeeDriver.BuildAsync(request).TaskObject;
            await result.ProfileOutputWritingTask;
            return result;
        }

        static string[] Annotations(BeeDriverResult result) => result.NodeFinishedMessages.Select(m => m.Node.Annotation).ToArray();

        [Theory]
        [InlineData(false)]
        public async Task BuildsAFolderThenRunsOnlyWhatItsChangesNeed(bool deferDagVerification)
        {
            File.WriteAllText(PathOf("a.txt"), "hello\n");
            var request = Program.RequestFor(_root);
            request.DeferDagVerification = deferDagVerification;

            var first = await Build(request);
            Assert.True(first.Success, first.ToString());
            Assert.Equal(new[] { "out/a.txt", "all" }, Annotations(first));
            Assert.Equal("HELLO\n", File.ReadAllText(PathOf("out/all.txt")));
            Assert.Equal(new[] { "out/a.txt", "out/all.txt" }, ((FileList)first.DataFromBuildProgram.Get(typeof(FileList))).Files);
            Assert.Single(request.BuildProgram.StartedPrograms);

            var second = await Build(request);
            Assert.True(second.Success, second.ToString());
            Assert.Empty(second.NodeFinishedMessages);
            Assert.Single(request.BuildProgram.StartedPrograms);

            File.WriteAllText(PathOf("b.txt"), "world\n");
            var third = await Build(request);
            Assert.Equal(2, request.BuildProgram.StartedPrograms.Count);
            Assert.Equal(new[] { "out/b.txt", "all" }, Annotations(third));
            Assert.Equal("HELLO\nWORLD\n", File.ReadAllText(PathOf("out/all.txt")));
        }
    }
}
