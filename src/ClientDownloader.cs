/*
 * Installs a client file set into a stage directory, resuming from earlier partial work, and then
 * moves the finished tree into the final directory in one rename. InstallCoreAsync checks the
 * stage and any existing files against per-file and per-chunk SHA-256 values. It then fetches the
 * missing chunk ranges through DownloadChunkAsync, which retries and rotates across the configured
 * sources. Next it runs an optional finalizer and checks that the finalizer only touched the paths
 * it declared. Progress goes through a throttled Reporter, and per-request diagnostics go to an
 * optional sink whose exceptions are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaLor {
	internal sealed class ClientDownloader : IDisposable {
		/// <summary>
		/// Size of the one shared read/hash buffer, 131072 bytes, allocated once per install and
		/// reused by every chunk read and hash.
		/// </summary>
		private const int BufferBytes = 128 * 1024;

		private readonly ClientDownloadSource[] sources;
		private readonly IClientChunkTransport transport;
		/// <summary>
		/// Holds the transport only when this instance was told it owns it; Dispose releases
		/// nothing otherwise.
		/// </summary>
		private readonly IDisposable ownedTransport;
		/// <summary>
		/// Returns the free bytes for a path. The default reads the drive holding the path's root.
		/// </summary>
		private readonly Func<string, long> freeBytes;
		/// <summary>
		/// Bytes that must stay free beyond the remaining download. The HTTPS constructors pass 1
		/// GiB.
		/// </summary>
		private readonly long reserveBytes;
		private readonly TimeSpan stallTimeout;
		private readonly IClientInstallFinalizer finalizer;
		/// <summary>
		/// Snapshots of the finalizer's declared paths, taken at construction, so later changes to
		/// the finalizer's lists do not affect checks.
		/// </summary>
		private readonly string[] generatedPaths;
		private readonly string[] modifiedPaths;
		private readonly Action<ClientDownloadDiagnosticEntry> diagnosticsSink;
		/// <summary>
		/// Set to 1 while an install runs, and switched atomically so a second concurrent install
		/// is refused.
		/// </summary>
		private int running;
		/// <summary>
		/// Index of the source that last served a chunk successfully. The next chunk starts its
		/// rotation there.
		/// </summary>
		private int preferredSource;

		/// <summary>
		/// Wraps a single base URI as a one-element source list named "primary".
		/// </summary>
		internal ClientDownloader(Uri trustedHttpsBase, string userAgent, IClientInstallFinalizer finalizer = null, Action<ClientDownloadDiagnosticEntry> diagnosticsSink = null)
			: this(new[] { new ClientDownloadSource("primary", trustedHttpsBase) }, userAgent, finalizer, diagnosticsSink) {
		}

		/// <summary>
		/// Builds its own HTTPS transport, which this instance owns. It uses the default free-space
		/// probe, a 1 GiB reserve and a 45-second stall timeout, and requires release sources.
		/// </summary>
		internal ClientDownloader(
			IEnumerable<ClientDownloadSource> trustedHttpsSources,
			string userAgent,
			IClientInstallFinalizer finalizer = null,
			Action<ClientDownloadDiagnosticEntry> diagnosticsSink = null)
			: this(
				ClientDownloadSources.Snapshot(trustedHttpsSources, true),
				new HttpsClientChunkTransport(userAgent),
				null,
				1024 * 1024 * 1024L,
				TimeSpan.FromSeconds(45),
				true,
				finalizer,
				diagnosticsSink,
				true) {
		}

		/// <summary>
		/// Injected-transport form for a single base URI. Unlike the other public constructors, it
		/// passes false for the release requirement of the source snapshot.
		/// </summary>
		internal ClientDownloader(
			Uri trustedHttpsBase,
			IClientChunkTransport transport,
			Func<string, long> availableFreeBytes,
			long reserveBytes,
			TimeSpan stallTimeout,
			bool ownsTransport = false,
			IClientInstallFinalizer finalizer = null)
			: this(
				new[] { new ClientDownloadSource("primary", trustedHttpsBase) },
				transport,
				availableFreeBytes,
				reserveBytes,
				stallTimeout,
				ownsTransport,
				finalizer,
				null,
				false) {
		}

		internal ClientDownloader(
			IEnumerable<ClientDownloadSource> trustedHttpsSources,
			IClientChunkTransport transport,
			Func<string, long> availableFreeBytes,
			long reserveBytes,
			TimeSpan stallTimeout,
			bool ownsTransport = false,
			IClientInstallFinalizer finalizer = null,
			Action<ClientDownloadDiagnosticEntry> diagnosticsSink = null)
			: this(
				ClientDownloadSources.Snapshot(trustedHttpsSources, true),
				transport,
				availableFreeBytes,
				reserveBytes,
				stallTimeout,
				ownsTransport,
				finalizer,
				diagnosticsSink,
				true) {
		}

		private ClientDownloader(
			ClientDownloadSource[] trustedHttpsSources,
			IClientChunkTransport transport,
			Func<string, long> availableFreeBytes,
			long reserveBytes,
			TimeSpan stallTimeout,
			bool ownsTransport,
			IClientInstallFinalizer finalizer,
			Action<ClientDownloadDiagnosticEntry> diagnosticsSink,
			bool requireRelease) {
			sources = ClientDownloadSources.Snapshot(trustedHttpsSources, requireRelease);
			// A zero or negative stall timeout is rejected, because ReadWithTimeoutAsync races
			// every read against it.
			if (transport == null || reserveBytes < 0 || stallTimeout <= TimeSpan.Zero) {
				throw new ClientDownloadException("download_source");
			}
			this.transport = transport;
			// If the caller claims ownership of a transport that isn't IDisposable, nothing is
			// disposed later.
			ownedTransport = ownsTransport ? transport as IDisposable : null;
			freeBytes = availableFreeBytes ?? delegate(string path) {
				return new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace;
			};
			this.reserveBytes = reserveBytes;
			this.stallTimeout = stallTimeout;
			this.finalizer = finalizer;
			this.diagnosticsSink = diagnosticsSink;
			// With no finalizer, both path lists are empty, so the path checks in InstallCoreAsync
			// pass trivially.
			generatedPaths = finalizer == null ? new string[0] : SnapshotPaths(finalizer.GeneratedPaths);
			modifiedPaths = finalizer == null ? new string[0] : SnapshotPaths(finalizer.ModifiedPaths);
		}

		internal Task<ClientInstallResult> InstallAsync(
			ClientDownloadPlan plan,
			IProgress<ClientDownloadProgress> progress,
			CancellationToken cancellation) {
			if (plan == null) {
				throw new ArgumentNullException("plan");
			}
			// Throws synchronously, before any task starts, when another install on this instance
			// has not finished.
			if (Interlocked.CompareExchange(ref running, 1, 0) != 0) {
				throw new ClientDownloadException("download_already_running");
			}
			return Task.Run(async delegate() {
				try {
					return await InstallCoreAsync(plan, progress, cancellation).ConfigureAwait(false);
				} finally {
					// The flag is reset whether the install succeeded, failed or was canceled, so
					// the instance can be reused.
					Interlocked.Exchange(ref running, 0);
				}
			});
		}

		/// <summary>
		/// Per-file bookkeeping: Part is the numbered resumable file under parts, Ready is the
		/// file's final place under tree, Bytes is how much already counts as present, and Finished
		/// marks a fully verified file in tree.
		/// </summary>
		private sealed class WorkFile {
			internal ClientFileSpec Spec;
			internal string Part;
			internal string Ready;
			internal long Bytes;
			internal bool Finished;
		}

		private async Task<ClientInstallResult> InstallCoreAsync(
			ClientDownloadPlan plan,
			IProgress<ClientDownloadProgress> progress,
			CancellationToken cancellation) {
			cancellation.ThrowIfCancellationRequested();
			// The "casc-v7-locales" layout cannot install without a finalizer of the same layout.
			// Any other layout only needs a matching finalizer if one is supplied.
			if (plan.Manifest.Layout == "casc-v7-locales" && (finalizer == null || finalizer.Layout != plan.Manifest.Layout)) {
				throw new ClientDownloadException("finalizer_required");
			}
			if (finalizer != null && finalizer.Layout != plan.Manifest.Layout) {
				throw new ClientDownloadException("finalizer_layout");
			}
			var selectedPaths = new HashSet<string>(
				plan.Files.Select(delegate(ClientFileSpec f) { return f.Path; }),
				StringComparer.OrdinalIgnoreCase);
			// Generated paths must not be plan files, every modified path must be a plan file, and
			// no path may appear in both lists. Comparison ignores case.
			if (generatedPaths.Any(selectedPaths.Contains) ||
				modifiedPaths.Any(delegate(string p) { return !selectedPaths.Contains(p); }) ||
				generatedPaths.Intersect(modifiedPaths, StringComparer.OrdinalIgnoreCase).Any()) {
				throw new ClientDownloadException("finalizer_paths");
			}
			// Reported byte counts are clamped against the plan's total installed size.
			var report = new Reporter(progress, plan.InstalledBytes);
			report.Send(ClientDownloadStage.Preparing, 0L, "", true);
			DownloadSafety.RejectReparseParents(plan.ParentDirectory);
			DownloadSafety.RejectReparseParents(plan.StageDirectory);
			// Refuses to install over anything already at the final location. The check is
			// repeated just before the move.
			if (File.Exists(plan.FinalDirectory) || Directory.Exists(plan.FinalDirectory)) {
				throw new ClientDownloadException("target_exists");
			}
			// Captured before CreateDirectory. A fresh stage gets a new identity marker, and a
			// reused one must carry the same marker.
			bool created = !Directory.Exists(plan.StageDirectory);
			if (File.Exists(plan.StageDirectory)) {
				throw new ClientDownloadException("stage_not_directory");
			}
			Directory.CreateDirectory(plan.StageDirectory);
			DownloadSafety.RejectReparseParents(plan.StageDirectory);
			string lockPath = Path.Combine(plan.StageDirectory, ".lock");
			string identityPath = Path.Combine(plan.StageDirectory, "plan.txt");
			string partsRoot = Path.Combine(plan.StageDirectory, "parts");
			string treeRoot = Path.Combine(plan.StageDirectory, "tree");
			try {
				// The lock file stays open for the whole install, up to and including the final
				// move.
				using (FileStream owner = DownloadSafety.OpenFile(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
					byte[] expected = Encoding.UTF8.GetBytes(plan.StageMarker);
					if (created) {
						using (FileStream marker = DownloadSafety.OpenFile(identityPath, FileMode.CreateNew, FileAccess.Write)) {
							marker.Write(expected, 0, expected.Length);
							marker.Flush(true);
						}
					} else {
						using (FileStream marker = DownloadSafety.OpenFile(identityPath, FileMode.Open, FileAccess.Read)) {
							// Compares length first and then bytes, so a stage left by a different
							// plan is refused rather than resumed.
							if (marker.Length != expected.Length || !DownloadSafety.ReadExactly(marker, expected.Length).SequenceEqual(expected)) {
								throw new ClientDownloadException("stage_identity");
							}
						}
					}
					Directory.CreateDirectory(partsRoot);
					Directory.CreateDirectory(treeRoot);
					DownloadSafety.RejectReparseParents(partsRoot);
					DownloadSafety.RejectReparseParents(treeRoot);
					byte[] buffer = new byte[BufferBytes];
					var workFiles = new List<WorkFile>();
					// present counts bytes already on disk toward InstalledBytes. partOrdinal
					// names part files by plan order, so the first file's part is 00000.part.
					long present = 0; int partOrdinal = 0;
					foreach (ClientFileSpec file in plan.Files) {
						cancellation.ThrowIfCancellationRequested();
						var item = new WorkFile { Spec = file, Part = Path.Combine(partsRoot, (partOrdinal++).ToString("D5", CultureInfo.InvariantCulture) + ".part"), Ready = DownloadSafety.ChildPath(treeRoot, file.Path) };
						report.Send(ClientDownloadStage.VerifyingExisting, present, file.Path);
						DownloadSafety.RejectReparseParents(item.Ready);
						// A directory where a file is expected, either the ready file or its part,
						// cannot be resumed.
						if (Directory.Exists(item.Ready) || Directory.Exists(item.Part)) {
							throw new ClientDownloadException("stage_path_collision");
						}
						// A ready file from an earlier run is kept only if its length and full
						// hash match. Otherwise it becomes the part file again and is re-verified
						// chunk by chunk.
						if (File.Exists(item.Ready)) {
							bool whole;
							using (FileStream ready = DownloadSafety.OpenFile(item.Ready, FileMode.Open, FileAccess.Read)) {
								whole = ready.Length == file.Bytes && string.Equals(DownloadSafety.HashRange(ready, 0, file.Bytes, buffer, cancellation), file.Sha256, StringComparison.Ordinal);
							}
							if (whole) {
								item.Bytes = file.Bytes;
								item.Finished = true;
								present = checked(present + item.Bytes);
								workFiles.Add(item);
								continue;
							}
							// Both a stale ready file and a part file exist, and it is unclear
							// which to keep, so the install stops.
							if (File.Exists(item.Part)) {
								throw new ClientDownloadException("ambiguous_stage");
							}
							DownloadSafety.MoveFile(item.Ready, item.Part);
						}
						using (FileStream part = DownloadSafety.OpenFile(item.Part, FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
							// A part longer than the whole file is discarded entirely.
							if (part.Length > file.Bytes) {
								part.SetLength(0);
							}
							foreach (ClientChunkSpec chunk in file.Chunks) {
								cancellation.ThrowIfCancellationRequested();
								// Chunks are scanned in list order, and scanning stops at the
								// first chunk that isn't fully on disk. Its partial tail is kept,
								// and downloading resumes from there.
								if (part.Length < chunk.Offset + chunk.Bytes) {
									break;
								}
								string hash = DownloadSafety.HashRange(part, chunk.Offset, chunk.Bytes, buffer, cancellation);
								if (!string.Equals(hash, chunk.Sha256, StringComparison.Ordinal)) {
									// A chunk with a wrong hash truncates the part to that chunk's
									// start, which also drops everything after it.
									part.SetLength(chunk.Offset);
									break;
								}
							}
							item.Bytes = part.Length;
						}
						present = checked(present + item.Bytes);
						workFiles.Add(item);
					}
					// Checks free space for the bytes still missing, plus the reserve, before any
					// network transfer begins.
					EnsureSpace(plan, plan.InstalledBytes - present);
					foreach (WorkFile item in workFiles) {
						cancellation.ThrowIfCancellationRequested();
						if (item.Finished) {
							continue;
						}
						ClientFileSpec file = item.Spec;
						using (FileStream part = DownloadSafety.OpenFile(item.Part, FileMode.Open, FileAccess.ReadWrite)) {
							foreach (ClientChunkSpec chunk in file.Chunks) {
								cancellation.ThrowIfCancellationRequested();
								// A chunk already fully covered by the part's length is skipped.
								// It was hash-checked in the scan above or by an earlier
								// DownloadChunkAsync call.
								if (part.Length >= chunk.Offset + chunk.Bytes) {
									continue;
								}
								// present is threaded through each call and returned, so progress
								// and later free-space checks see the running total.
								present = await DownloadChunkAsync(plan, file, chunk, part, buffer, present, report, cancellation).ConfigureAwait(false);
							}
							cancellation.ThrowIfCancellationRequested();
							report.Send(ClientDownloadStage.Verifying, present, file.Path, true);
							// Each chunk passed its own hash, but the whole file is hashed again
							// against the file-level value before it moves into tree.
							if (part.Length != file.Bytes || !string.Equals(DownloadSafety.HashRange(part, 0, file.Bytes, buffer, cancellation), file.Sha256, StringComparison.Ordinal)) {
								throw new ClientDownloadException("file_hash");
							}
							// Flushed to disk before the rename into tree, so a ready file is only
							// ever complete data.
							part.Flush(true);
						}
						DownloadSafety.RejectReparseParents(item.Ready);
						Directory.CreateDirectory(Path.GetDirectoryName(item.Ready));
						DownloadSafety.MoveFile(item.Part, item.Ready);
						item.Finished = true;
					}
					cancellation.ThrowIfCancellationRequested();
					EnsureSpace(plan, 0);
					DownloadSafety.RejectReparseParents(treeRoot);
					DownloadSafety.RejectReparseParents(plan.FinalDirectory);
					// Cheap length recheck of every staged file before the finalizer and commit.
					// It detects files changed or truncated since download.
					foreach (WorkFile item in workFiles) {
						using (FileStream ready = DownloadSafety.OpenFile(item.Ready, FileMode.Open, FileAccess.Read)) {
							if (ready.Length != item.Spec.Bytes) {
								throw new ClientDownloadException("stage_changed");
							}
						}
					}
					// The tree must hold only plan files plus declared generated paths.
					DownloadSafety.VerifyTreeMembership(treeRoot, plan.Files.Select(delegate(ClientFileSpec f) { return f.Path; }).Concat(generatedPaths));
					if (finalizer != null) {
						// Before finalizing, each declared path must not be a directory. Any that
						// already exists as a file must be openable.
						foreach (string path in generatedPaths.Concat(modifiedPaths)) {
							string candidate = DownloadSafety.ChildPath(treeRoot, path);
							DownloadSafety.RejectReparseParents(candidate);
							if (Directory.Exists(candidate)) {
								throw new ClientDownloadException("finalizer_path_collision");
							}
							if (File.Exists(candidate)) {
								using (DownloadSafety.OpenFile(candidate, FileMode.Open, FileAccess.Read)) {
								}
							}
						}
						await finalizer.FinalizeAsync(treeRoot, plan, cancellation).ConfigureAwait(false);
						cancellation.ThrowIfCancellationRequested();
						// After the finalizer runs, the membership check is repeated, and every
						// generated or modified path must now exist as an openable file.
						DownloadSafety.VerifyTreeMembership(treeRoot, plan.Files.Select(delegate(ClientFileSpec f) { return f.Path; }).Concat(generatedPaths));
						foreach (string path in generatedPaths.Concat(modifiedPaths)) {
							using (DownloadSafety.OpenFile(DownloadSafety.ChildPath(treeRoot, path), FileMode.Open, FileAccess.Read)) {
							}
						}
						var allowedChanges = new HashSet<string>(modifiedPaths, StringComparer.OrdinalIgnoreCase);
						// Plan files the finalizer was not allowed to modify are fully rehashed.
						// Any difference fails the install as an unauthorized change.
						foreach (WorkFile item in workFiles.Where(delegate(WorkFile x) { return !allowedChanges.Contains(x.Spec.Path); })) {
							report.Send(ClientDownloadStage.Verifying, plan.InstalledBytes, item.Spec.Path);
							using (FileStream final = DownloadSafety.OpenFile(item.Ready, FileMode.Open, FileAccess.Read)) {
								if (final.Length != item.Spec.Bytes || !string.Equals(DownloadSafety.HashRange(final, 0, item.Spec.Bytes, buffer, cancellation), item.Spec.Sha256, StringComparison.Ordinal)) {
									throw new ClientDownloadException("finalizer_unauthorized_change");
								}
							}
						}
					}
					if (File.Exists(plan.FinalDirectory) || Directory.Exists(plan.FinalDirectory)) {
						throw new ClientDownloadException("target_exists");
					}
					report.Send(ClientDownloadStage.Committing, plan.InstalledBytes, "", true);
					DownloadSafety.RejectReparseParents(treeRoot);
					DownloadSafety.RejectReparseParents(plan.FinalDirectory);
					// Commits the whole tree with a single directory rename. The lock file is
					// still open, and it lives outside tree.
					Directory.Move(treeRoot, plan.FinalDirectory);
					report.Send(ClientDownloadStage.Complete, plan.InstalledBytes, "", true);
				}
			} catch (OperationCanceledException) {
				throw;
			} catch (ClientDownloadException) {
				throw;
			} catch (IOException error) {
				// An I/O or disposal failure caused by cancellation surfaces as cancellation, not
				// as a download error.
				cancellation.ThrowIfCancellationRequested();
				throw new ClientDownloadException("download_io", error);
			} catch (ObjectDisposedException error) {
				cancellation.ThrowIfCancellationRequested();
				throw new ClientDownloadException("network_closed", error);
			} catch (UnauthorizedAccessException error) {
				throw new ClientDownloadException("folder_access", error);
			}
			// Bookkeeping is removed only after success. A failed or canceled install leaves the
			// stage in place for a later resume. Deletion failures are ignored.
			TryDeleteBookkeeping(identityPath);
			TryDeleteBookkeeping(lockPath);
			TryDeleteEmpty(partsRoot);
			TryDeleteEmpty(plan.StageDirectory);
			return new ClientInstallResult(plan);
		}

		private async Task<long> DownloadChunkAsync(ClientDownloadPlan plan, ClientFileSpec file, ClientChunkSpec chunk, FileStream part, byte[] buffer, long present, Reporter report, CancellationToken cancellation) {
			// One source gets 3 attempts and several sources get 4 in total, shared across all
			// sources.
			int attempts = sources.Length == 1 ? 3 : 4;
			int start = preferredSource;
			int chosen = -1;
			for (int attempt = 1; attempt <= attempts; attempt++) {
				cancellation.ThrowIfCancellationRequested();
				EnsureSpace(plan, plan.InstalledBytes - present);
				// Bytes of this chunk already in the part. It must lie between 0 and chunk.Bytes,
				// because callers append chunks in order.
				long existing = part.Length - chunk.Offset;
				if (existing < 0 || existing > chunk.Bytes) {
					throw new ClientDownloadException("stage_chunk_offset");
				}
				// A full chunk at the start of an attempt, for example one written before a failed
				// final step, is accepted if its hash matches. Otherwise it is cut back to zero
				// bytes.
				if (existing == chunk.Bytes) {
					string wholeHash = DownloadSafety.HashRange(part, chunk.Offset, chunk.Bytes, buffer, cancellation);
					if (string.Equals(wholeHash, chunk.Sha256, StringComparison.Ordinal)) {
						if (chosen >= 0) {
							preferredSource = chosen;
						}
						return present;
					}
					part.SetLength(chunk.Offset);
					// A full chunk is being discarded, so its whole size is removed from present.
					present -= chunk.Bytes;
					existing = 0;
				}
				// Rotates from the preferred source. With 2 sources and start 1, attempts 1 to 4
				// use sources 1, 0, 1, 0.
				int candidate = (start + attempt - 1) % sources.Length;
				chosen = candidate;
				ClientDownloadSource source = sources[candidate];
				int? statusCode = null;
				string cfRay = null;
				ClientDownloadException error;
				try {
					Emit(new ClientDownloadDiagnosticEntry(
						"request_started",
						"request",
						source.Id,
						chunk.Sha256,
						attempt,
						null,
						null));
					cancellation.ThrowIfCancellationRequested();
					// Chunks are addressed by lowercase SHA-256 under the source's base URI.
					Uri uri = new Uri(source.BaseUri, "sha256/" + chunk.Sha256.ToLowerInvariant());
					Action cancelOpen = null;
					ClientRangeResponse response;
					// existing is passed as the offset, so a resumed chunk only requests its
					// missing tail.
					using (response = await OpenNetworkAsync(uri, existing, chunk.Bytes, cancellation).ConfigureAwait(false)) {
						cancellation.ThrowIfCancellationRequested();
						if (response == null) {
							throw new ClientDownloadException("http_response");
						}
						statusCode = response.StatusCode;
						cfRay = response.CfRay;
						// 416, or a 200 when a range was requested, means the server did not
						// honour the range.
						if (response.StatusCode == 416 || (response.StatusCode == 200 && existing > 0)) {
							throw new ClientDownloadException("http_range");
						}
						if (response.StatusCode != 200 && response.StatusCode != 206) {
							throw new ClientDownloadException("http_status");
						}
						if (response.Body == null || response.Encoded) {
							throw new ClientDownloadException("http_response");
						}
						long wanted = chunk.Bytes - existing;
						// For a 1000-byte chunk with 400 bytes present, only Content-Range
						// 400-999/1000 is accepted, with wanted 600.
						if (response.StatusCode == 206 && (response.RangeFrom != existing || response.RangeTo != chunk.Bytes - 1 || response.RangeTotal != chunk.Bytes)) {
							throw new ClientDownloadException("http_range");
						}
						if (response.ContentLength != null && response.ContentLength.Value != wanted) {
							throw new ClientDownloadException("http_length");
						}
						// Appends at the end of the part, which equals chunk.Offset + existing.
						part.Position = part.Length;
						long received = 0;
						// Cancellation disposes the response so a pending body read is
						// interrupted.
						using (cancellation.Register(cancelOpen = response.Dispose))
						while (true) {
							// Asks for one byte more than still expected, so an oversized body
							// shows up. With 10 bytes wanted and none received, up to 11 are read,
							// and any read above 10 throws.
							int remaining = (int)Math.Min((long)buffer.Length, wanted - received + 1);
							int read = await ReadNetworkAsync(response.Body, buffer, remaining, cancellation).ConfigureAwait(false);
							if (read == 0) {
								break;
							}
							// Raw network bytes are counted before the size check, so the
							// transferred total includes rejected excess.
							report.AddNetwork(read);
							if (read > wanted - received) {
								throw new ClientDownloadException("http_oversized");
							}
							await part.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
							received += read;
							present += read;
							report.Send(ClientDownloadStage.Downloading, present, file.Path);
						}
						// A body that ended early leaves its bytes in the part, so a retry can
						// resume from them.
						if (received != wanted) {
							throw new ClientDownloadException("http_truncated");
						}
					}
					Emit(new ClientDownloadDiagnosticEntry(
						"request_completed",
						"response",
						source.Id,
						chunk.Sha256,
						attempt,
						statusCode,
						cfRay));
					report.Send(ClientDownloadStage.Verifying, present, file.Path, true);
					// A freshly written chunk is accepted only after its range hashes to the
					// chunk's value.
					string hash = DownloadSafety.HashRange(part, chunk.Offset, chunk.Bytes, buffer, cancellation);
					if (!string.Equals(hash, chunk.Sha256, StringComparison.Ordinal)) {
						throw new ClientDownloadException("chunk_hash");
					}
					preferredSource = candidate;
					return present;
				} catch (OperationCanceledException timeout) {
					cancellation.ThrowIfCancellationRequested();
					error = new ClientDownloadException("network_timeout", timeout);
				} catch (HttpRequestException network) {
					cancellation.ThrowIfCancellationRequested();
					error = new ClientDownloadException(NetworkCode(network), network);
				} catch (ClientDownloadException download) {
					cancellation.ThrowIfCancellationRequested();
					error = download;
				}
				cancellation.ThrowIfCancellationRequested();
				// A failure that doesn't force a reset, such as a truncation or timeout, may still
				// leave a full-length chunk. If it hashes correctly, the attempt counts as a
				// success, and both the error and a completion diagnostic are emitted.
				if (!ResetChunkAfter(error.Code) && part.Length == chunk.Offset + chunk.Bytes) {
					report.Send(ClientDownloadStage.Verifying, present, file.Path, true);
					string wholeHash = DownloadSafety.HashRange(part, chunk.Offset, chunk.Bytes, buffer, cancellation);
					if (string.Equals(wholeHash, chunk.Sha256, StringComparison.Ordinal)) {
						Emit(new ClientDownloadDiagnosticEntry(
							error.Code,
							"response",
							source.Id,
							chunk.Sha256,
							attempt,
							statusCode,
							cfRay));
						Emit(new ClientDownloadDiagnosticEntry(
							"request_completed",
							"response",
							source.Id,
							chunk.Sha256,
							attempt,
							statusCode,
							cfRay));
						cancellation.ThrowIfCancellationRequested();
						preferredSource = candidate;
						return present;
					}
					// A full-length chunk with a wrong hash is reclassified as chunk_hash, which
					// triggers the reset below.
					error = new ClientDownloadException("chunk_hash", error);
				}
				// Protocol and hash failures drop everything written for this chunk, and present
				// shrinks by exactly the bytes removed.
				if (ResetChunkAfter(error.Code)) {
					long mutated = part.Length - chunk.Offset;
					part.SetLength(chunk.Offset);
					present -= mutated;
				}
				// The last attempt never retries, even for retryable codes.
				var retrying = Retryable(error.Code, statusCode) && attempt < attempts;
				var diagnostic = new ClientDownloadDiagnosticEntry(
					error.Code,
					retrying ? "retry" : "error",
					source.Id,
					chunk.Sha256,
					attempt,
					statusCode,
					cfRay);
				Emit(diagnostic);
				if (!retrying) {
					// Wraps the original error and attaches the final diagnostic entry.
					throw new ClientDownloadException(error.Code, error, diagnostic);
				}
				// Announces a switch only when the next rotation index names a different source
				// id.
				ClientDownloadSource nextSource = sources[(start + attempt) % sources.Length];
				if (nextSource.Id != source.Id) {
					Emit(new ClientDownloadDiagnosticEntry(
						"source_fallback",
						"source_switch",
						nextSource.Id,
						chunk.Sha256,
						attempt + 1,
						null,
						null));
				}
				// Backs off after each full pass over the sources. With one source, the waits are
				// 250 ms after attempt 1 and 500 ms after attempt 2.
				if (attempt % sources.Length == 0) {
					await Task.Delay(TimeSpan.FromMilliseconds(250 * (attempt / sources.Length)), cancellation).ConfigureAwait(false);
				}
			}
			// Reached only if attempts were exhausted without returning or throwing inside the
			// loop.
			throw new ClientDownloadException("network");
		}

		private void Emit(ClientDownloadDiagnosticEntry entry) {
			if (diagnosticsSink != null) {
				try {
					// Sink exceptions are discarded so diagnostics cannot fail a download.
					diagnosticsSink(entry);
				} catch {
				}
			}
		}

		/// <summary>
		/// Codes meaning the chunk's bytes on disk can't be trusted, so they are removed before
		/// retrying. These codes are also always retryable.
		/// </summary>
		private static bool ResetChunkAfter(string code) {
			return code == "http_response" ||
				code == "http_range" ||
				code == "http_length" ||
				code == "http_oversized" ||
				code == "chunk_hash";
		}

		private static bool Retryable(string code, int? status) {
			if (code == "http_status") {
				// HTTP status failures retry only for redirects, 403, 404, 408, 429, 451 and 5xx.
				// A status failure with no status value does not retry.
				return status.HasValue &&
					((status.Value >= 300 && status.Value <= 399) ||
					status.Value == 403 ||
					status.Value == 404 ||
					status.Value == 408 ||
					status.Value == 429 ||
					status.Value == 451 ||
					(status.Value >= 500 && status.Value <= 599));
			}
			return ResetChunkAfter(code) ||
				code == "http_truncated" ||
				code == "dns" ||
				code == "tls" ||
				code == "connect" ||
				code == "network_timeout" ||
				code == "network_stall" ||
				code == "network_closed" ||
				code == "network_read" ||
				code == "network";
		}

		private static string NetworkCode(Exception error) {
			string code = DownloadFailureClassifier.Classify(error, false);
			// Collapses any classifier result outside the listed network codes to the generic
			// "network", which is retryable.
			return code == "dns" || code == "tls" || code == "connect" || code == "network_timeout" || code == "network_stall" || code == "network_closed" ? code : "network";
		}

		private async Task<ClientRangeResponse> OpenNetworkAsync(Uri uri, long offset, long bytes, CancellationToken cancellation) {
			try {
				// Transport I/O and disposal failures become retryable network codes unless the
				// caller canceled.
				return await transport.OpenAsync(uri, offset, bytes, cancellation).ConfigureAwait(false);
			} catch (IOException error) {
				cancellation.ThrowIfCancellationRequested();
				throw new ClientDownloadException("network_read", error);
			} catch (ObjectDisposedException error) {
				cancellation.ThrowIfCancellationRequested();
				throw new ClientDownloadException("network_closed", error);
			}
		}

		private async Task<int> ReadNetworkAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellation) {
			try {
				return await ReadWithTimeoutAsync(stream, buffer, count, cancellation).ConfigureAwait(false);
			} catch (IOException error) {
				cancellation.ThrowIfCancellationRequested();
				throw new ClientDownloadException("network_read", error);
			} catch (ObjectDisposedException error) {
				cancellation.ThrowIfCancellationRequested();
				throw new ClientDownloadException("network_closed", error);
			}
		}

		private void EnsureSpace(ClientDownloadPlan plan, long remaining) {
			long required;
			try {
				// Negative remaining counts as zero. With the 1 GiB reserve and 500 MiB remaining,
				// 1.5 GiB must be free on the parent directory's drive. An overflow becomes a
				// disk_space failure.
				required = checked(Math.Max(0, remaining) + reserveBytes);
			} catch (OverflowException error) {
				throw new ClientDownloadException("disk_space", error);
			}
			if (freeBytes(plan.ParentDirectory) < required) {
				throw new ClientDownloadException("disk_space");
			}
		}

		private static string[] SnapshotPaths(IReadOnlyList<string> paths) {
			// Null lists and lists of more than 128 paths are refused. Duplicates are refused
			// case-insensitively, and each path is validated as relative.
			if (paths == null || paths.Count > 128) {
				throw new ClientDownloadException("finalizer_paths");
			}
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string path in paths) {
				DownloadSafety.ValidateRelativePath(path);
				if (!seen.Add(path)) {
					throw new ClientDownloadException("finalizer_paths");
				}
			}
			return seen.ToArray();
		}

		private async Task<int> ReadWithTimeoutAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellation) {
			cancellation.ThrowIfCancellationRequested();
			// The read starts before the timer, and the timer's token is linked to the caller's
			// token so cancellation also ends the delay.
			Task<int> read = stream.ReadAsync(buffer, 0, count, cancellation);
			using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
				Task timeout = Task.Delay(stallTimeout, linked.Token);
				Task first = await Task.WhenAny(read, timeout).ConfigureAwait(false);
				// The timer finished first: the stream is disposed to abandon the read, and the
				// read's eventual fault is observed. Caller cancellation takes precedence over
				// reporting a stall.
				if (!ReferenceEquals(first, read)) {
					stream.Dispose();
					ObserveFault(read);
					cancellation.ThrowIfCancellationRequested();
					throw new ClientDownloadException("network_stall");
				}
				// Stops the pending delay once the read has won.
				linked.Cancel();
				try {
					return await read.ConfigureAwait(false);
				} catch (ObjectDisposedException) {
					// A disposal during the read, caused by cancellation, surfaces as
					// cancellation.
					cancellation.ThrowIfCancellationRequested();
					throw;
				}
			}
		}

		private static void ObserveFault(Task task) {
			// Reading the Exception property marks a faulted abandoned read as observed, so it
			// does not surface as an unobserved task exception.
			Task observer = task.ContinueWith(delegate(Task failed) {
				GC.KeepAlive(failed.Exception);
			}, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
			GC.KeepAlive(observer);
		}

		private static void TryDeleteBookkeeping(string path) {
			try {
				// The file must open through the same helper before it is deleted. Every failure
				// here is ignored.
				using (DownloadSafety.OpenFile(path, FileMode.Open, FileAccess.Read)) {
				}
				DownloadSafety.RejectReparseParents(path);
				File.Delete(path);
			} catch {
			}
		}

		private static void TryDeleteEmpty(string path) {
			try {
				DownloadSafety.RejectReparseParents(path);
				// Non-recursive, so only an empty directory is removed. A non-empty one stays, and
				// the error is swallowed.
				Directory.Delete(path, false);
			} catch {
			}
		}

		private sealed class Reporter {
			private readonly IProgress<ClientDownloadProgress> target;
			private readonly long total;
			private long transferred;
			private ClientDownloadStage stage;
			private readonly Stopwatch clock = Stopwatch.StartNew();
			/// <summary>
			/// Starts 1000 ms in the past, so the first unforced report is not throttled.
			/// </summary>
			private long last = -1000;

			internal Reporter(IProgress<ClientDownloadProgress> target, long total) {
				this.target = target;
				this.total = total;
			}

			internal void AddNetwork(int bytes) {
				transferred = checked(transferred + bytes);
			}

			internal void Send(ClientDownloadStage next, long bytes, string path, bool force = false) {
				// Reports when forced, on a stage change, or when at least 100 ms have passed
				// since the last report. Other calls are dropped.
				if (target == null || !(force || next != stage || clock.ElapsedMilliseconds - last >= 100)) {
					return;
				}
				stage = next;
				last = clock.ElapsedMilliseconds;
				try {
					// Bytes are clamped to between 0 and total. Exceptions thrown by the progress
					// target are swallowed.
					target.Report(new ClientDownloadProgress(next, Math.Max(0, Math.Min(total, bytes)), total, path, transferred));
				} catch {
				}
			}
		}

		public void Dispose() {
			// Disposes the transport only when it was passed in as owned or created by an HTTPS
			// constructor.
			if (ownedTransport != null) {
				ownedTransport.Dispose();
			}
		}
	}
}
