/*
 * Plain data classes matching the launcher's JSON: build manifests, channel info, launcher info,
 * news, server status and the saved local install state. JavaScriptSerializer fills them by
 * property name. List properties start empty, so a document that leaves out that key still gives
 * an empty list rather than null.
 */
using System;
using System.Collections.Generic;

namespace Dalsatra.Launcher.Core
{
    public sealed class ManifestFile
    {
        /// <summary>
        /// Relative path of one file in the build, with its expected byte size and SHA-256 used for
        /// checking.
        /// </summary>
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class BuildManifest
    {
        public string Build { get; set; }
        public string Date { get; set; }
        public string Exe { get; set; }
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
    }

    public sealed class ChangelogEntry
    {
        public string Build { get; set; }
        public string Date { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Channel summary returned by the server; Manifest and Files are kept as strings, and
    /// Changelog holds the entries for builds.
    /// </summary>
    public sealed class ChannelInfo
    {
        public string Channel { get; set; }
        public string Build { get; set; }
        public string Date { get; set; }
        public string Notes { get; set; }
        public string Exe { get; set; }
        public long TotalSize { get; set; }
        public int FileCount { get; set; }
        public string Manifest { get; set; }
        public string Files { get; set; }
        public List<ChangelogEntry> Changelog { get; set; } = new List<ChangelogEntry>();
    }

    public sealed class LauncherInfo
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    public sealed class NewsItem
    {
        public string Title { get; set; }
        public string Date { get; set; }
        public string Text { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>
    /// Players and GameServerOnline are nullable, so a value the server leaves out stays null
    /// rather than becoming 0 or false.
    /// </summary>
    public sealed class ServerStatus
    {
        public bool Ok { get; set; }
        public string Server { get; set; }
        public string Version { get; set; }
        public string[] Channels { get; set; }
        public int? Players { get; set; }
        public bool? GameServerOnline { get; set; }
        public int PingMs { get; set; }
    }

    /// <summary>
    /// What is recorded on disk about the installed build. Its Files list caches per-file metadata.
    /// </summary>
    public sealed class InstallState
    {
        public string Build { get; set; }
        public string Channel { get; set; }
        public string Exe { get; set; }
        public string Date { get; set; }
        public List<CachedFile> Files { get; set; } = new List<CachedFile>();
    }
    /// <summary>
    /// Size and MTime (a long timestamp) are stored next to the hash of each installed file.
    /// </summary>
    public sealed class CachedFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public long MTime { get; set; }
        public string Sha256 { get; set; }
    }
}
