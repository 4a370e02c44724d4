/*
 * Describes one file compared between a local and a remote hash, exposing its name, sizes, size
 * change and hashes for display, and gating the planned action behind an Apply flag that callers
 * can toggle.
 */
using System;

namespace TordaVan.Patch.IO
{
    public sealed class FileDifference
    {
        private readonly FileAction _Action;

        /// <summary>
        /// Reads as Skip while Apply is false, so clearing Apply hides the stored action and
        /// setting it again restores it.
        /// </summary>
        public FileAction Action => Apply ? _Action : FileAction.Skip;
        public FileHash LocalHash { get; }
        public FileHash RemoteHash { get; }
        
        public string File => RemoteHash?.RealName ?? LocalHash?.RealName ?? string.Empty;
        public string PrefixedFile => RemoteHash?.PrefixedName ?? LocalHash?.PrefixedName ?? string.Empty;

        public long LocalSize => LocalHash?.Size ?? 0L;
        public long RemoteSize => RemoteHash?.Size ?? 0L;
        /// <summary>
        /// Negative sizes count as zero, so remote 300 and local 500 give -200, a shrink.
        /// </summary>
        public long DiffSize => Math.Max(0, RemoteSize) - Math.Max(0, LocalSize);

        public string LocalSizeFormatted => Factory.FormatSize(LocalSize, false, false);
        public string RemoteSizeFormatted => Factory.FormatSize(RemoteSize, false, false);
        public string DiffSizeFormatted => Factory.FormatSize(DiffSize, true, false);

        public string LocalHashFormatted => LocalHash?.Hash ?? string.Empty;
        public string RemoteHashFormatted => RemoteHash?.Hash ?? string.Empty;

        public bool Apply { get; set; }

        public FileDifference(FileHash localHash, FileHash remoteHash, FileAction action)
        {
            LocalHash = localHash;
            RemoteHash = remoteHash;
            _Action = action;
            // None and Skip start unapplied.
            Apply = (_Action != FileAction.None && _Action != FileAction.Skip);
        }
    }
}
