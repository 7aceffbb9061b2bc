using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrameRo.FileShredder.Core.Algorithms;
using DrameRo.FileShredder.Core.Engine;
using Xunit;

namespace DrameRo.FileShredder.Tests
{
    /// <summary>
    /// Drives the engine as MainViewModel does: Enqueue, StartAsync, ItemUpdated and Progress.
    /// </summary>
    public sealed class ShredEngineTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("shred-tests-").FullName;
        private readonly ShredEngine _engine = new ShredEngine(new ShredEngineConfig { MaxDegreeOfParallelism = 2 });
        private readonly List<(string Path, ShredStage Stage, ShredStatus Status, string Message)> _updates = new();

        public ShredEngineTests()
        {
            _engine.ItemUpdated += (_, e) => { lock (_updates) _updates.Add((e.Path, e.Stage, e.Status, e.Message)); };
        }

        public void Dispose() => Directory.Delete(_dir, recursive: true);

        private string WriteFile(string relativePath, int length)
        {
            var path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', length).ToArray());
            return path;
        }

        private static IShredAlgorithm Algorithm(string id) => AlgorithmRegistry.All.Single(a => a.Id == id);

        private Task RunAsync(IShredAlgorithm algorithm) => _engine.StartAsync(algorithm, CancellationToken.None);

        [Fact]
        public async Task File_ShreddedWithDoD_PassesInOrderThenGone()
        {
            var path = WriteFile("secret.txt", 10000);
            _engine.Enqueue(path, isDirectory: false);

            await RunAsync(new DoD5220_22MAlgorithm());

            Assert.Equal(new[] { ShredStage.RandomData, ShredStage.Overwrite0x00, ShredStage.RandomData, ShredStage.Complete },
                _updates.Select(u => u.Stage));
            Assert.Equal(ShredStatus.Success, _updates.Last().Status);
            // Neither the file nor its renamed remains are left in the folder.
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
        }

        [Fact]
        public async Task ZeroPass_ReachesTheFileUpToItsClusterEnd_ThenTruncated()
        {
            var path = WriteFile("data.bin", 5000);
            var link = Path.Combine(_dir, "hardlink");
            Process.Start("ln", new[] { path, link }).WaitForExit();
            byte[] seen = null;
            _engine.Progress += (_, e) => { if (e.Item.Progress01 == 1) seen = File.ReadAllBytes(link); };
            _engine.Enqueue(path, isDirectory: false);

            await RunAsync(Algorithm("zero"));

            Assert.NotNull(seen);
            Assert.Equal(8192, seen.Length);
            Assert.All(seen, b => Assert.Equal(0, b));
            Assert.False(File.Exists(path));
            Assert.Equal(0, new FileInfo(link).Length);
        }

        [Fact]
        public async Task GutmannPattern_RunsOnAcrossBuffers()
        {
            var path = WriteFile("big.bin", 3 * 1024 * 1024 + 5000);
            byte[] seen = null;
            // Pass 7 of 35 is 92 49 24.
            _engine.Progress += (_, e) => { if (e.Item.Progress01 == 7.0 / 35) seen = File.ReadAllBytes(path); };
            _engine.Enqueue(path, isDirectory: false);

            await RunAsync(Algorithm("gutmann-35"));

            byte[] pattern = { 0x92, 0x49, 0x24 };
            Assert.NotNull(seen);
            Assert.True(seen.Select((b, i) => b == pattern[i % 3]).All(ok => ok));
        }

        [Fact]
        public async Task Folder_EachFileIsItsOwnItem_LinksAreNotFollowed()
        {
            var folder = Path.Combine(_dir, "folder");
            var a = WriteFile("folder/a.txt", 100);
            var b = WriteFile("folder/sub/b.txt", 5000);
            var target = WriteFile("target.txt", 10);
            var targetDir = Path.GetDirectoryName(WriteFile("targetdir/kept.txt", 10));
            var fileLink = Path.Combine(folder, "link.txt");
            File.CreateSymbolicLink(fileLink, target);
            Directory.CreateSymbolicLink(Path.Combine(folder, "sub", "dirlink"), targetDir);
            _engine.Enqueue(folder, isDirectory: true);

            await RunAsync(Algorithm("zero"));

            foreach (var file in new[] { a, b, fileLink })
            {
                Assert.Contains(_updates, u => u.Path == file && u.Status == ShredStatus.Success);
            }
            Assert.Equal(ShredStatus.Success, _updates.Last(u => u.Path == folder).Status);
            Assert.False(Directory.Exists(folder));
            Assert.Equal("xxxxxxxxxx", File.ReadAllText(target));
            Assert.True(File.Exists(Path.Combine(targetDir, "kept.txt")));
            Assert.Equal(3, Directory.GetFileSystemEntries(_dir, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public async Task FileThatFails_EndsFailed_AndItsFolderIsKept()
        {
            var folder = Path.Combine(_dir, "folder");
            var good = WriteFile("folder/good.txt", 100);
            // A socket cannot be opened as a file: the overwrite throws.
            var socketPath = Path.Combine(folder, "socket");
            using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix,
                System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
            socket.Bind(new System.Net.Sockets.UnixDomainSocketEndPoint(socketPath));
            _engine.Enqueue(folder, isDirectory: true);

            await RunAsync(Algorithm("zero"));

            var failed = _updates.Last(u => u.Path == socketPath);
            Assert.Equal((ShredStage.Error, ShredStatus.Failed), (failed.Stage, failed.Status));
            Assert.False(string.IsNullOrEmpty(failed.Message));
            Assert.False(File.Exists(good));
            Assert.True(File.Exists(socketPath));
            var folderItem = _updates.Last(u => u.Path == folder);
            Assert.Equal(ShredStatus.Failed, folderItem.Status);
            Assert.False(string.IsNullOrEmpty(folderItem.Message));
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public async Task PathGoneBeforeTheRun_EndsSkipped()
        {
            var path = WriteFile("gone.txt", 10);
            _engine.Enqueue(path, isDirectory: false);
            File.Delete(path);

            await RunAsync(Algorithm("zero"));

            var update = Assert.Single(_updates);
            Assert.Equal(ShredStatus.Skipped, update.Status);
            Assert.False(string.IsNullOrEmpty(update.Message));
        }

        [Fact]
        public async Task EnqueueDuringRun_Throws_AndTheQueueIsEmptiedByTheRun()
        {
            var path = WriteFile("one.txt", 10);
            var other = WriteFile("two.txt", 10);
            Exception thrown = null;
            _engine.ItemUpdated += (_, _) => thrown ??= Record.Exception(() => _engine.Enqueue(other, isDirectory: false));
            _engine.Enqueue(path, isDirectory: false);

            await RunAsync(Algorithm("zero"));
            var count = _updates.Count;
            await RunAsync(Algorithm("zero"));

            Assert.IsType<InvalidOperationException>(thrown);
            Assert.Equal(count, _updates.Count);
            Assert.True(File.Exists(other));
        }

        [Fact]
        public async Task RemovedPath_IsLeftAlone()
        {
            var kept = WriteFile("kept.txt", 10);
            var shredded = WriteFile("shredded.txt", 10);
            _engine.Enqueue(kept, isDirectory: false);
            _engine.Enqueue(shredded, isDirectory: false);
            // The view model compares paths case-insensitively.
            _engine.Remove(Path.Combine(_dir, "KEPT.txt"));

            await RunAsync(Algorithm("zero"));

            Assert.Equal("xxxxxxxxxx", File.ReadAllText(kept));
            Assert.DoesNotContain(_updates, u => u.Path == kept);
            Assert.False(File.Exists(shredded));
        }

        [Fact]
        public void Registry_ListsTheSixAlgorithmsInOrder()
        {
            Assert.Equal(
                new[] { ("zero", 1), ("nist-sp800-88", 1), ("random-3", 3), ("dod-5220.22-m", 3), ("schneier-7", 7), ("gutmann-35", 35) },
                AlgorithmRegistry.All.Select(a => (a.Id, a.Passes.Count)));
        }
    }
}
