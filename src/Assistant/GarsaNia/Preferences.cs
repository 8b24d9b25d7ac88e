/*
 * Holds the assistant's saved settings and scan-upload records as plain properties serialized with
 * System.Text.Json. Each Transfer tracks one queued scan through its status string and timestamps.
 * It finds its payload file in the local queue from its Id and exposes two computed flags that are
 * left out of the JSON. The collection and string initializers keep any property that is absent
 * from the JSON non-null after deserializing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GarsaNia {
    internal sealed class Preferences {
        public bool Consent { get; set; }
        public bool ConsentReviewed { get; set; }
        public bool AutoStart { get; set; }
        public List<string> GameFolders { get; set; } = new List<string>();
        public string PreferredGameFolder { get; set; } = "";
        public string Credential { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public List<Transfer> Transfers { get; set; } = new List<Transfer>();
        /// <summary>
        /// The tests key this by string with Unix-second values, and StorageBudget.Maintain trims
        /// it to StorageBudget.ReceiptLimit entries.
        /// </summary>
        public Dictionary<string, long> CompletedReceipts { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, HistoryReceipt> HistoryReceipts { get; set; } = new Dictionary<string, HistoryReceipt>();
        /// <summary>
        /// A settings file that lacks this property leaves it true.
        /// </summary>
        public bool AutoUpdate { get; set; } = true;
        public Dictionary<string, ReferenceUpdate> ReferenceUpdates { get; set; } = new Dictionary<string, ReferenceUpdate>();
        public Dictionary<string, ReferenceVersion> ReferenceVersions { get; set; } = new Dictionary<string, ReferenceVersion>();
        public string LastHistoryScope { get; set; } = "";
        public long LastHistoryAt { get; set; }
        public long LastPricesAt { get; set; }
        public long ExpiresAt { get; set; }
        public string LocalAccountToken { get; set; } = "";
        public string LocalAccountEmail { get; set; } = "";
        public string LocalAccountId { get; set; } = "";
        public string DeferredUpdateVersion { get; set; } = "";
    }

    internal sealed class HistoryReceipt {
        public string Id { get; set; } = "";
        public bool Loaded { get; set; }
        public string Coverage { get; set; } = "";
        public string Market { get; set; } = "";
        public long At { get; set; }
    }

    internal sealed class Transfer {
        public string Id { get; set; } = "";
        public string Market { get; set; } = "";
        public long Timestamp { get; set; }
        public long DiscoveredAt { get; set; }
        public long UploadStartedAt { get; set; }
        public long ServerReceivedAt { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// New transfers start in the waiting status. Pending treats every status other than the
        /// three checked there as unfinished.
        /// </summary>
        public string Status { get; set; } = "等待上传";
        public string Detail { get; set; } = "";
        public long ProcessedAt { get; set; }
        public long CompletedAt { get; set; }
        /// <summary>
        /// True only when the status is not one of the three terminal strings and the payload file
        /// still exists. Because it reads PayloadFile, an invalid Id makes this getter throw
        /// InvalidDataException rather than return false.
        /// </summary>
        [JsonIgnore]
        public bool Pending { get { string status = Status; return status != "上传成功" && status != "已收录" && status != "已跳过" && System.IO.File.Exists(PayloadFile); } }
        /// <summary>
        /// Uses ProcessedAt when it is positive and otherwise Timestamp, both as Unix seconds. It
        /// converts that to a local date and compares it with today, so a zero Timestamp with no
        /// ProcessedAt falls on 1970 and yields false.
        /// </summary>
        [JsonIgnore]
        public bool Today { get { return DateTimeOffset.FromUnixTimeSeconds(ProcessedAt > 0 ? ProcessedAt : Timestamp).LocalDateTime.Date == DateTime.Today; } }
        public int Failures { get; set; }
        public int UploadRecoveryVersion { get; set; }
        public long RetryAt { get; set; }
        public string QueueId { get; set; } = "";
        public string ScanSummaryStatus { get; set; } = "";
        public string ScanSummaryDetail { get; set; } = "";
        public long ScanSummaryAt { get; set; }
        public bool SummaryFallback { get; set; }
        public int SummaryAttempts { get; set; }
        /// <summary>
        /// The Id becomes a file name, so it must be 1 to 128 letters, digits, underscores or
        /// hyphens. The \A and \z anchors reject path separators, dots and trailing newlines, and a
        /// null Id is tested as empty and fails. A valid Id maps to "&lt;Id&gt;.lua" under
        /// LocalStore.Queue.
        /// </summary>
        public string PayloadFile {
            get {
                if (!System.Text.RegularExpressions.Regex.IsMatch(Id ?? "", "\\A[A-Za-z0-9_-]{1,128}\\z")) throw new System.IO.InvalidDataException("扫描编号无效，原始记录已保留");
                return InstallFiles.Child(LocalStore.Queue, Id + ".lua");
            }
        }
    }
}
