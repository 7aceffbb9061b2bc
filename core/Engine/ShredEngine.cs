using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DrameRo.FileShredder.Core.Algorithms;

namespace DrameRo.FileShredder.Core.Engine
{
    /// <summary>
    /// Holds the queue of dropped paths and shreds them: each file is overwritten pass by pass up
    /// to the end of its last cluster, then its streams, length, timestamps and name are wiped
    /// before it is deleted. Events are raised on worker threads.
    /// </summary>
    public sealed class ShredEngine
    {
        private const int ClusterSize = 4096;
        // A multiple of both the cluster size and 3, so a three-byte pattern runs on across buffers.
        private const int BufferSize = 3 * 1024 * 1024;

        private readonly ShredEngineConfig _config;
        private readonly List<ShredItem> _queue = new List<ShredItem>();
        private bool _running;

        public event EventHandler<ShredItem> ItemUpdated;
        public event EventHandler<ShredProgress> Progress;

        public ShredEngine(ShredEngineConfig config)
        {
            _config = config;
        }

        public void Enqueue(string path, bool isDirectory)
        {
            lock (_queue)
            {
                if (_running) throw new InvalidOperationException("粉碎进行中，无法添加新项目");
                _queue.Add(new ShredItem
                {
                    Path = path,
                    IsDirectory = isDirectory,
                    SizeBytes = isDirectory ? 0 : new FileInfo(path).Length,
                    Stage = ShredStage.Queued
                });
            }
        }

        /// <summary>
        /// Drops one queued entry of the path, compared case-insensitively as the view model does.
        /// </summary>
        public void Remove(string path)
        {
            lock (_queue)
            {
                var index = _queue.FindIndex(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) _queue.RemoveAt(index);
            }
        }

        /// <summary>
        /// Shreds everything queued so far, at most MaxDegreeOfParallelism files at once, and
        /// returns when all are done; the queue is empty afterwards.
        /// </summary>
        public async Task StartAsync(IShredAlgorithm algorithm, CancellationToken token)
        {
            List<ShredItem> items;
            lock (_queue)
            {
                _running = true;
                items = _queue.ToList();
                _queue.Clear();
            }
            try
            {
                var gate = new SemaphoreSlim(_config.MaxDegreeOfParallelism);
                await Task.WhenAll(items.Select(item => item.IsDirectory
                    ? Task.Run(() => ShredDirectoryAsync(item, algorithm, gate, token))
                    : RunGatedAsync(gate, () => ShredFile(item, algorithm), token))).ConfigureAwait(false);
            }
            finally
            {
                lock (_queue) _running = false;
            }
        }

        private static async Task RunGatedAsync(SemaphoreSlim gate, Action work, CancellationToken token)
        {
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await Task.Run(work).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private void ShredFile(ShredItem item, IShredAlgorithm algorithm)
        {
            try
            {
                var file = new FileInfo(item.Path);
                if (!file.Exists)
                {
                    Finish(item, item.Stage, ShredStatus.Skipped, "文件不存在，已跳过");
                    return;
                }
                item.Status = ShredStatus.Running;
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // 重解析点（符号链接/联接）：只删除链接本身，不跟随，目标不受影响
                    file.Delete();
                    Finish(item, ShredStage.Complete, ShredStatus.Success, null);
                    return;
                }
                var passes = algorithm.Passes;
                for (var i = 0; i < passes.Count; i++)
                {
                    item.Stage = StageOf(passes[i]);
                    ItemUpdated?.Invoke(this, item);
                    var done = i;
                    Overwrite(item.Path, passes[i], share => Report(item, (done + share) / passes.Count));
                }
                // 元数据：ADS、长度、时间戳、名称
                foreach (var stream in NativeMethods.NamedStreams(item.Path))
                {
                    foreach (var pass in passes) Overwrite(stream, pass, _ => { });
                }
                using (new FileStream(item.Path, FileMode.Truncate, FileAccess.Write)) { }
                File.SetCreationTime(item.Path, RandomDate());
                File.SetLastWriteTime(item.Path, RandomDate());
                File.SetLastAccessTime(item.Path, RandomDate());
                var renamed = Path.Combine(file.DirectoryName, Path.GetRandomFileName());
                File.Move(item.Path, renamed);
                File.Delete(renamed);
                Finish(item, ShredStage.Complete, ShredStatus.Success, null);
            }
            catch (Exception ex)
            {
                Finish(item, ShredStage.Error, ShredStatus.Failed, ex.Message);
            }
        }

        /// <summary>
        /// Shreds each file under the folder as an item of its own, then renames and removes the
        /// folders, deepest first. Links inside are removed, never followed.
        /// </summary>
        private async Task ShredDirectoryAsync(ShredItem item, IShredAlgorithm algorithm, SemaphoreSlim gate, CancellationToken token)
        {
            try
            {
                var root = new DirectoryInfo(item.Path);
                if (!root.Exists)
                {
                    Finish(item, item.Stage, ShredStatus.Skipped, "文件夹不存在，已跳过");
                    return;
                }
                item.Status = ShredStatus.Running;
                ItemUpdated?.Invoke(this, item);
                var entries = new List<FileSystemInfo>();
                var dirs = new List<DirectoryInfo>();
                if (root.Attributes.HasFlag(FileAttributes.ReparsePoint)) entries.Add(root);
                else Collect(root, entries, dirs);

                foreach (var link in entries.OfType<DirectoryInfo>()) link.Delete();
                var files = entries.OfType<FileInfo>()
                    .Select(f => new ShredItem { Path = f.FullName, SizeBytes = f.Length, Stage = ShredStage.Queued })
                    .ToList();
                var done = 0;
                await Task.WhenAll(files.Select(file => RunGatedAsync(gate, () =>
                {
                    ShredFile(file, algorithm);
                    lock (item) Report(item, (double)++done / files.Count);
                }, token))).ConfigureAwait(false);

                var failed = files.Count(f => f.Status == ShredStatus.Failed);
                if (failed > 0) throw new IOException($"{failed} 个文件粉碎失败，文件夹已保留");
                // Pre-order reversed: every folder comes before its parent.
                for (var i = dirs.Count - 1; i >= 0; i--)
                {
                    var renamed = Path.Combine(dirs[i].Parent.FullName, Path.GetRandomFileName());
                    dirs[i].MoveTo(renamed);
                    Directory.Delete(renamed);
                }
                Finish(item, ShredStage.Complete, ShredStatus.Success, null);
            }
            catch (Exception ex)
            {
                Finish(item, ShredStage.Error, ShredStatus.Failed, ex.Message);
            }
        }

        private static void Collect(DirectoryInfo dir, List<FileSystemInfo> entries, List<DirectoryInfo> dirs)
        {
            dirs.Add(dir);
            foreach (var entry in dir.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo sub && !sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) Collect(sub, entries, dirs);
                else entries.Add(entry);
            }
        }

        /// <summary>
        /// Writes the pattern, or fresh random bytes where it is null, from the start of the file
        /// to the end of its last cluster, and flushes it to the disk.
        /// </summary>
        private static void Overwrite(string path, byte[] pattern, Action<double> onProgress)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 0);
            var length = (stream.Length + ClusterSize - 1) / ClusterSize * ClusterSize;
            var buffer = new byte[Math.Min(BufferSize, length)];
            if (pattern != null)
            {
                for (var i = 0; i < buffer.Length; i++) buffer[i] = pattern[i % pattern.Length];
            }
            for (long written = 0; written < length;)
            {
                var count = (int)Math.Min(buffer.Length, length - written);
                if (pattern == null) RandomNumberGenerator.Fill(buffer.AsSpan(0, count));
                stream.Write(buffer, 0, count);
                written += count;
                onProgress((double)written / length);
            }
            stream.Flush(true);
        }

        private static ShredStage StageOf(byte[] pattern) => pattern switch
        {
            null => ShredStage.RandomData,
            [0x00] => ShredStage.Overwrite0x00,
            [0xFF] => ShredStage.Overwrite0xFF,
            [0xAA] => ShredStage.Overwrite0xAA,
            [0x55] => ShredStage.Overwrite0x55,
            _ => ShredStage.OverwritePattern
        };

        // A random moment in the twenty years from 2000.
        private static DateTime RandomDate() =>
            new DateTime(2000, 1, 1).AddSeconds(RandomNumberGenerator.GetInt32(20 * 365 * 24 * 3600));

        private void Report(ShredItem item, double progress01)
        {
            item.Progress01 = progress01;
            Progress?.Invoke(this, new ShredProgress { Item = item });
        }

        private void Finish(ShredItem item, ShredStage stage, ShredStatus status, string message)
        {
            item.Stage = stage;
            item.Status = status;
            item.Message = message;
            if (status == ShredStatus.Success) item.Progress01 = 1;
            ItemUpdated?.Invoke(this, item);
        }
    }
}
