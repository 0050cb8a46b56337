/*
 * Keeps developer extension handlers keyed by namespace in ordinal order, so validate, apply and
 * snapshot all visit them in the same sequence. Mapped handlers built from a prepared snapshot can
 * be replaced in place or in a separate view, and directly registered handlers are kept either
 * way. Every operation first passes the manifest's extension data through TrySections. There,
 * recovery-capable handlers may rewrite their own section, each section is parsed again, and each
 * handler validates it. Apply gathers the per-handler disposables into one lease that is released
 * in reverse order. Snapshot rebuilds each namespace from live state. Exceptions from handler code
 * become a fixed diagnostic message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Theming.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
	/// <summary>Ordered, bounded composition of namespaced developer-owned extensions.</summary>
	public sealed class PlayerThemeExtensionRegistry
	{
		/// <summary>
		/// The ordinal sort sets the order in which handlers are validated, applied, snapshotted
		/// and released.
		/// </summary>
		readonly SortedDictionary<string, IPlayerThemeExtension> _handlers = new SortedDictionary<string, IPlayerThemeExtension>(StringComparer.Ordinal);

		/// <summary>Creates a synthetic view of a prepared multi-document snapshot. Editor data is
		/// not persisted or shared with live production.</summary>
		internal void ConfigurePreparedDefinitions(PreparedThemeSnapshot snapshot, PlayerThemeValues framework)
		{
			// Building into a new dictionary first means a namespace conflict throws before
			// _handlers changes, so a failed call leaves the earlier set in place.
			var next = new SortedDictionary<string, IPlayerThemeExtension>(StringComparer.Ordinal);
			// Mapped handlers from any earlier configuration are dropped; registered handlers are
			// carried over.
			foreach (var handler in _handlers) if (!(handler.Value is MappedPlayerThemeExtension)) next.Add(handler.Key, handler.Value);
			if (snapshot != null)
			{
				foreach (var definition in snapshot.DeveloperDefinitions)
				{
					if (next.ContainsKey(definition.Namespace)) throw new ArgumentException("Prepared developer namespace conflicts with a registered handler.");
					next.Add(definition.Namespace, new MappedPlayerThemeExtension(definition, framework));
				}
			}
			_handlers.Clear();
			foreach (var pair in next) _handlers.Add(pair.Key, pair.Value);
		}

		/// <summary>
		/// Copies the non-mapped handlers into a new registry and configures that one, so this
		/// registry is not changed. The handler instances are shared by both registries.
		/// </summary>
		internal PlayerThemeExtensionRegistry CreatePreparedView(PreparedThemeSnapshot snapshot, PlayerThemeValues framework)
		{
			var view = new PlayerThemeExtensionRegistry();
			foreach (var handler in _handlers) if (!(handler.Value is MappedPlayerThemeExtension)) view._handlers.Add(handler.Key, handler.Value);
			view.ConfigurePreparedDefinitions(snapshot, framework);
			return view;
		}

		public void Register(IPlayerThemeExtension handler)
		{
			if (handler == null) throw new ArgumentNullException(nameof(handler));
			string ns = handler.Namespace;
			// The namespace must start with a lowercase letter, contain at least one dot and be at
			// most 100 characters long. For example, "studio.hud" is accepted, while "hud" and
			// "Studio.hud" are rejected, as is any namespace already registered.
			if (string.IsNullOrEmpty(ns) || ns.Length > 100 || !Regex.IsMatch(ns, @"\A[a-z][a-z0-9_-]*\.[a-z0-9_.-]+\z") || _handlers.ContainsKey(ns)) throw new ArgumentException("Extension namespace must be unique, dotted and bounded.");
			_handlers.Add(ns, handler);
		}

		/// <summary>
		/// This may still record recovery warnings on the manifest, as TrySections does on success.
		/// </summary>
		public bool Validate(PlayerThemeManifest manifest, out string error) { return TrySections(manifest, out JsonObject _, out error); }

		bool TrySections(PlayerThemeManifest manifest, out JsonObject sections, out string error)
		{
			sections = null; error = null;
			if (manifest == null) { error = "Extension manifest is missing."; return false; }
			JsonObject effective = manifest.GetExtensionData(); var warnings = new List<KeyValuePair<string, string>>();
			try
			{
				// Preserve namespace identity while still allowing an extension to recover
				// its own section. The recovered section must then pass bounded/stable
				// validation before it is visible to other handlers or diagnostics.
				foreach (var handler in _handlers)
				{
					// Handlers whose section is absent are skipped. Sections with no registered
					// handler stay in effective as they are.
					if (effective[handler.Key] != null)
					{
						string json = effective[handler.Key].ToString(JsonFormatting.None);
						if (handler.Value is IPlayerThemeRecoveryExtension recovery)
						{
							// A null report list, or one with more than 100 entries, refuses the
							// whole manifest.
							if (!recovery.TryRecover(json, out json, out IReadOnlyList<string> reports, out string failure)) { error = PlayerThemeReport.PlainText(handler.Key + ": " + failure); return false; }
							if (reports == null || reports.Count > 100) { error = handler.Key + ": Recovery report exceeds the supported issue budget."; return false; }
							foreach (string report in reports) warnings.Add(new KeyValuePair<string, string>(handler.Key, PlayerThemeReport.PlainText(report)));
							// The recovered text is wrapped in a minimal manifest and parsed. The
							// section is then replaced by its parsed form, and the handler
							// validates that form rather than its own output.
							if (!PlayerThemeManifest.TryParse("{\"formatVersion\":1,\"id\":\"player-extension-validation\",\"name\":\"Validation\",\"extensions\":{" + JsonNode.Quote(handler.Key) + ":" + json + "}}", out PlayerThemeManifest recovered, out error)) return false;
							effective[handler.Key] = recovered.GetExtensionData()[handler.Key];
							json = effective[handler.Key].ToString(JsonFormatting.None);
						}
						if (!handler.Value.Validate(json, out string extensionError)) { error = PlayerThemeReport.PlainText(handler.Key + ": " + extensionError); return false; }
					}
				}
				// Canonical re-serialization is authoritative. No editable/transient
				// extension string is admitted until the final effective JSON reparses
				// and revalidates after recovery/normalization.
				if (!PlayerThemeManifest.TryParse("{\"formatVersion\":1,\"id\":\"player-extension-validation\",\"name\":\"Validation\",\"extensions\":" + effective.ToString(JsonFormatting.None) + "}", out PlayerThemeManifest canonical, out error)) return false;
				// Warnings are recorded only after everything passes, so a refused manifest gets
				// no recovery issues added.
				foreach (var warning in warnings) manifest.RecordIssue("extensions." + warning.Key, warning.Value, null);
				sections = effective; return true;
			}
			catch { error = "Registered extension validation failed in compiled application code. Contact the application developer; theme was not applied."; return false; }
		}

		/// <summary>
		/// Produces keys of the form "extension:&lt;namespace&gt;:&lt;key&gt;", each mapped to its
		/// namespace and relative file. Only .png, .jpg and .jpeg names are allowed, and a
		/// duplicate key makes Dictionary.Add throw, which returns false.
		/// </summary>
		internal bool TryDeclareImages(PlayerThemeManifest manifest, out Dictionary<string, KeyValuePair<string, string>> images, out string error)
		{
			images = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal); if (!TrySections(manifest, out JsonObject sections, out error)) return false;
			try { foreach (var pair in _handlers) if (pair.Value is IPlayerThemeAssetExtension assets && sections[pair.Key] != null) { IReadOnlyDictionary<string,string> declared = assets.DeclareImages(sections[pair.Key].ToString(JsonFormatting.None)); if (declared == null) throw new InvalidOperationException("Image declarations are required."); foreach (var item in declared) { if (string.IsNullOrEmpty(item.Key) || item.Key.Length > 80 || !Regex.IsMatch(item.Key, @"\A[a-zA-Z][a-zA-Z0-9_-]*\z")) throw new InvalidOperationException("Extension image key is invalid."); string ext = System.IO.Path.GetExtension(item.Value ?? "").ToLowerInvariant(); if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") throw new InvalidOperationException("Extension images support PNG/JPG only."); images.Add("extension:" + pair.Key + ":" + item.Key, new KeyValuePair<string,string>(pair.Key,item.Value)); } }
				return true; }
			catch { error = "Compiled extension image declarations are invalid; theme unavailable."; return false; }
		}

		public bool TryApply(VisualElement scope, PlayerThemeManifest manifest, out IDisposable lease, out string error) { return TryApplyCore(scope, manifest, null, out lease, out error); }
		/// <summary>
		/// A disposed folder is refused because its loaded extension images are needed for the
		/// apply.
		/// </summary>
		public bool TryApplyWithAssets(VisualElement scope, PlayerThemeFolder folder, out IDisposable lease, out string error)
		{ lease = null; if (folder == null || folder.IsDisposed) { error = "A live validated theme folder is required."; return false; } return TryApplyCore(scope, folder.Manifest, folder, out lease, out error); }
		bool TryApplyCore(VisualElement scope, PlayerThemeManifest manifest, PlayerThemeFolder folder, out IDisposable lease, out string error)
		{
			using (WindowFrameTelemetry.OperationScope operation = WindowFrameTelemetry.Measure("THEME_EXTENSIONS_APPLY", TelemetryChannel.WindowGeometry, nameof(PlayerThemeExtensionRegistry)))
			{
				lease = null; if (scope == null) { error = "Extension scope is required."; return false; }
				if (!TrySections(manifest, out JsonObject sections, out error)) return false;
				var acquired = new Lease();
				// A mapped handler with no section still applies its defaults; other handlers
				// without a section are skipped.
				try { foreach (var pair in _handlers) { if (sections[pair.Key] == null) { if (pair.Value is MappedPlayerThemeExtension mapped) acquired.Items.Add(mapped.ApplyDefaults(scope)); continue; }
						// Asset handlers receive their namespace's loaded textures as a read-only
						// map, or an empty map if the folder has none for them.
						IDisposable itemLease; if (pair.Value is IPlayerThemeAssetExtension asset) { if (folder == null) throw new InvalidOperationException("Asset extensions require the folder-aware Apply overload."); Dictionary<string, Texture2D> images; if (!folder.ExtensionImages.TryGetValue(pair.Key, out images)) images = new Dictionary<string, Texture2D>(StringComparer.Ordinal); itemLease = asset.ApplyWithAssets(scope, sections[pair.Key].ToString(JsonFormatting.None), new ReadOnlyDictionary<string, Texture2D>(images)); } else itemLease = pair.Value.Apply(scope, sections[pair.Key].ToString(JsonFormatting.None));
						if (itemLease == null) throw new InvalidOperationException(pair.Key + " returned a null lease."); acquired.Items.Add(itemLease); }
					lease = acquired; return true; }
				catch (Exception exception) { error = Diagnostic(exception); try { acquired.Dispose(); } catch (Exception rollback) { error = Diagnostic(new InvalidOperationException(error + "; rollback: " + rollback.Message)); } return false; }
			}
		}

		public bool TrySnapshot(VisualElement scope, PlayerThemeManifest original, out string extensionsJson, out string error)
		{ return TrySnapshotCore(scope, original, null, out extensionsJson, out error); }
		public bool TrySnapshot(VisualElement scope, PlayerThemeManifest original, Func<string,string,Texture2D,string> writeImage, out string extensionsJson, out string error)
		{ return TrySnapshotCore(scope, original, writeImage, out extensionsJson, out error); }
		bool TrySnapshotCore(VisualElement scope, PlayerThemeManifest original, Func<string,string,Texture2D,string> writeImage, out string extensionsJson, out string error)
		{
			using (WindowFrameTelemetry.OperationScope operation = WindowFrameTelemetry.Measure("THEME_EXTENSIONS_SNAPSHOT", TelemetryChannel.WindowGeometry, nameof(PlayerThemeExtensionRegistry)))
			{
				extensionsJson = null; error = null;
				try {
					// A stale preserved namespace must not shadow current live code. Rebuild
					// every registered namespace from ordered, stateless snapshot callbacks.
					JsonObject result = original == null ? new JsonObject() : original.GetExtensionData();
					foreach (var pair in _handlers) {
						var emittedPaths = new HashSet<string>(StringComparer.Ordinal);
						string value; bool writing = false;
						// The writing flag makes the image callback throw if it is called after
						// SnapshotWithAssets returns. Each path the writer returns is recorded for
						// the check below.
						if (pair.Value is IPlayerThemeAssetExtension assets) { if (writeImage == null) throw new InvalidOperationException("Asset snapshots require a staging writer."); writing = true; try { value = assets.SnapshotWithAssets(scope, (key, texture) => { if (!writing) throw new InvalidOperationException("Image writer lease has ended."); string path = writeImage(pair.Key, key, texture); if (path != null) emittedPaths.Add(path); return path; }); } finally { writing = false; }
							IReadOnlyDictionary<string,string> declared = assets.DeclareImages(value); if (declared == null) throw new InvalidOperationException("Invalid snapshot declarations.");
							// Each declared image must be a path the writer returned during this
							// snapshot.
							foreach (var image in declared) if (!emittedPaths.Contains(image.Value)) throw new InvalidOperationException("Snapshot references an image not written by the exporter."); }
						else value = pair.Value.Snapshot(scope);
						// The snapshot text goes through the same wrap-and-parse as recovered
						// sections, and the parsed node is what is stored.
						if (!PlayerThemeManifest.TryParse("{\"formatVersion\":1,\"id\":\"player-extension-validation\",\"name\":\"Validation\",\"extensions\":{" + JsonNode.Quote(pair.Key) + ":" + value + "}}", out PlayerThemeManifest parsed, out string parseError)) throw new InvalidOperationException(pair.Key + ": " + parseError);
						string effective = parsed.GetExtensionData()[pair.Key].ToString(JsonFormatting.None); if (!pair.Value.Validate(effective, out string validationError)) throw new InvalidOperationException(pair.Key + ": " + validationError);
						result[pair.Key] = parsed.GetExtensionData()[pair.Key];
					}
					// The limit is 262144 bytes of UTF-8 for the indented result.
					string json = result.ToString(JsonFormatting.Indented); if (Encoding.UTF8.GetByteCount(json) > 262144) throw new InvalidOperationException("Extension snapshot exceeds manifest budget."); extensionsJson = json; return true; }
				catch (Exception exception) { error = Diagnostic(exception); return false; }
			}
		}
		/// <summary>
		/// Returns the same fixed message whatever exception is passed in.
		/// </summary>
		static string Diagnostic(Exception exception) { return "Registered extension operation failed in compiled application code. Contact the application developer; no player source was changed."; }
		sealed class Lease : IDisposable
		{
			internal readonly List<IDisposable> Items = new List<IDisposable>();
			/// <summary>
			/// Releases the items in reverse order of acquisition and keeps going past failures.
			/// The list is cleared so a second Dispose does nothing, and then all collected
			/// failures are thrown together.
			/// </summary>
			public void Dispose()
			{ var exceptions = new List<Exception>(); for (int index = Items.Count - 1; index >= 0; index--) { try { Items[index].Dispose(); } catch (Exception exception) { exceptions.Add(exception); } } Items.Clear(); if (exceptions.Count > 0) throw new AggregateException("Extension release failed; all leases were attempted.", exceptions); }
		}
	}
}
