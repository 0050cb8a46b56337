/*
 * Builds a new theme folder from the current theme values. It writes theme.json and PNG images
 * into a randomly named staging directory under the destination root, parses the manifest back,
 * then reloads the staged folder as a saved theme would be loaded. Only after that does it move
 * the staging directory to the chosen name. The name is checked for collisions before anything is
 * written and again just before the move. Any exception becomes an error message naming the
 * current stage, and the finally block deletes the staging directory unless the move completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Theming.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
	/// <summary>Atomic, developer-independent export. Nothing publishes unless staging and reimport both pass.</summary>
	public static class PlayerThemeExporter
	{
		/// <summary>
		/// Overload without a preview image; it forwards null as the preview.
		/// </summary>
		public static bool TryCreate(string root, string name, PlayerThemeValues values, VisualElement scope, PlayerThemeExtensionRegistry extensions, PlayerThemeManifest original, out string folderName, out string error) { return TryCreate(root, name, values, scope, extensions, original, null, out folderName, out error); }

		public static bool TryCreate(string root, string name, PlayerThemeValues values, VisualElement scope, PlayerThemeExtensionRegistry extensions, PlayerThemeManifest original, Texture2D preview, out string folderName, out string error)
		{
			using (WindowFrameTelemetry.OperationScope operation = WindowFrameTelemetry.Measure("THEME_EXPORT", TelemetryChannel.WindowGeometry, nameof(PlayerThemeExporter)))
			{
				// stage is updated before each phase so the failure message says where the export
				// stopped. staging stays null until a directory exists, which tells the finally
				// block whether there is anything to delete.
				folderName = null; error = null; string staging = null; string stage = "root validation";
				try
				{
					if (values == null) throw new ArgumentNullException(nameof(values));
					string destinationRoot = Path.GetFullPath(root); PlayerThemeFolder.ValidateDirectory(destinationRoot);
					HashSet<string> existing = PlayerThemeNaming.ReadNames(destinationRoot); string nameRisk;
					// Reject collisions before reading the selected theme. The card's
					// name is already known; the loaded theme's display name is not used
					// as authoritative identity during collision checks.
					if (!PlayerThemeNaming.IsAvailable(name, existing, out nameRisk)) throw new IOException(nameRisk + (PlayerThemeNaming.Suggest(name, existing) is { } suggestion ? " Suggested name: " + suggestion + ". Nothing was renamed." : ""));

					// Each export gets a fresh id, so the copy never shares its identity with the
					// theme it was taken from.
					string inheritedId = "player-" + Guid.NewGuid().ToString("N");
					stage = "staging";
					string stagingName = "staging-" + Guid.NewGuid().ToString("N");
					staging = Path.Combine(destinationRoot, stagingName);
					Directory.CreateDirectory(staging);
					string manifestPath = Path.Combine(staging, "theme.json");
					// FileMode.CreateNew throws if theme.json already exists. The empty file is
					// only filled after the manifest has been validated.
					using (new FileStream(manifestPath, FileMode.CreateNew)) { }
					PlayerThemeFolder.SafeAssetPath(staging, "theme.json");
					var document = new JsonObject { ["formatVersion"] = 1, ["id"] = inheritedId, ["name"] = name, ["nameSource"] = "folder", ["description"] = original == null ? "Editable copy of the selected theme." : original.Description };
					// The catalog images and the extension-image callback share this counter, so
					// image-N and extension-image-N file names never reuse a number. The final
					// value is also logged as the image count after validation.
					int imageIndex = 0;
					if (preview != null)
					{
						stage = "preview image";
						byte[] png = Encode(preview);
						File.WriteAllBytes(Path.Combine(staging, "preview.png"), png);
						document["preview"] = "preview.png";
						WindowFrameTelemetry.LogPlayerTheme("EXPORT_PREVIEW_WRITTEN", null, null, true);
					}
					foreach (var entry in PlayerThemeTokenCatalog.Entries)
					{
						stage = "framework field " + entry.Key;
						// Catalog keys are read as "group.field", so a key "a.b" is stored as
						// document["a"]["b"]. Groups are created on first use.
						string[] pieces = entry.Key.Split('.');
						var group = document[pieces[0]] as JsonObject;
						if (group == null) document[pieces[0]] = group = new JsonObject();
						if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Color)
						{
							if (!values.TryGetColor(entry.Token, out Color color)) throw new IOException("Snapshot missing: " + entry.Key);
							// ToHtmlStringRGBA returns eight hex digits without a '#', so opaque
							// white is written as "#FFFFFFFF".
							group[pieces[1]] = "#" + ColorUtility.ToHtmlStringRGBA(color);
						}
						else if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Number)
						{
							if (!values.TryGetNumber(entry.Token, out float number)) throw new IOException("Snapshot missing: " + entry.Key);
							group[pieces[1]] = number;
						}
						else
						{
							if (!values.TryGetTexture(entry.Token, out Texture2D texture)) throw new IOException("Snapshot missing or unsupported image: " + entry.Key);
							// A texture slot that the snapshot holds as null is written as JSON
							// null. A slot missing from the snapshot aborts the export instead.
							if (texture == null) group[pieces[1]] = JsonValue.CreateNull();
							else
							{
								string file = "image-" + ++imageIndex + ".png";
								byte[] png = Encode(texture);
								File.WriteAllBytes(Path.Combine(staging, file), png);
								group[pieces[1]] = file;
							}
						}
					}
					// Preserve the selected font identity explicitly so copy/reimport
					// keeps it alongside the catalog values.
					if (values.FontId != null)
					{
						// fontId is merged into the "text" group, which is created here if no
						// catalog entry produced it.
						var text = document["text"] as JsonObject; if (text == null) document["text"] = text = new JsonObject(); text["fontId"] = values.FontId;
					}
					// With a registry, every registered namespace is snapshotted again from the
					// live scope. The callback rejects image keys that are empty, longer than 80
					// characters, not starting with a letter, or repeated within a namespace. For
					// a null texture it returns null and writes no file.
					if (extensions != null) { stage = "developer extension snapshot"; var written = new HashSet<string>(StringComparer.Ordinal);
						if (!extensions.TrySnapshot(scope, original, (ns, key, texture) => {
							if (string.IsNullOrEmpty(key) || key.Length > 80 || !Regex.IsMatch(key, @"\A[a-zA-Z][a-zA-Z0-9_-]*\z") || !written.Add(ns + ":" + key)) throw new IOException("Invalid or duplicate extension image key.");
							if (texture == null) return null;
							string file = "extension-image-" + ++imageIndex + ".png"; File.WriteAllBytes(Path.Combine(staging, file), Encode(texture)); return file;
						}, out string sections, out string extensionError)) throw new IOException(extensionError);
						document["extensions"] = JsonObject.Parse(sections);
					}
					else if (original != null) document["extensions"] = original.GetExtensionData();
					stage = "manifest validation";
					string json = document.ToString(JsonFormatting.Indented);
			// The manifest is parsed before it is written. If parsing fails or any issue is
			// recorded, the export stops while theme.json is still empty.
			if (!PlayerThemeManifest.TryParse(json, out PlayerThemeManifest parsed, out string manifestError)) throw new IOException(manifestError);
			if (parsed.Issues.Count > 0) throw new IOException("Effective snapshot contains invalid supported fields. Copy refused without modifying source.");
			WindowFrameTelemetry.LogPlayerTheme("EXPORT_MANIFEST_VALIDATED", null, null, true, imageIndex);
					// UTF8Encoding(false) writes the manifest without a byte-order mark.
					File.WriteAllText(manifestPath, json, new UTF8Encoding(false));
					WindowFrameTelemetry.LogPlayerTheme("EXPORT_STAGING_WRITTEN", null, null, true);
					// Reimport before naming is authoritative and before publication. The
					// final no-overwrite check remains; this adds a concurrent-collision
					// guard after EXPORT_STAGING_WRITTEN without accepting invalid source.
					stage = "generated-copy reimport";
					// Loading the staged folder by its directory name checks the written images
					// and manifest the same way a saved theme is checked.
					if (!PlayerThemeFolder.TryLoad(destinationRoot, stagingName, extensions, out PlayerThemeFolder copy, out manifestError)) throw new IOException(manifestError);
					// The loaded copy is disposed before the throw. Only the first issue is
					// reported, with "/" turned into " or " and apostrophes removed.
					bool lossy = copy.Manifest.Issues.Count > 0; string lossyKey = lossy ? PlayerThemeReport.PlainText(copy.Manifest.Issues[0]).Replace("/", " or ").Replace("'", "") : null; copy.Dispose(); if (lossy) throw new IOException("Generated copy could not retain a supported value: " + lossyKey);
					WindowFrameTelemetry.LogPlayerTheme("EXPORT_REIMPORT_VALIDATED", null, null, true);
					// Names are read again because another folder with this name may have appeared
					// while staging was written.
					if (!PlayerThemeNaming.IsAvailable(name, PlayerThemeNaming.ReadNames(destinationRoot), out string finalCollision)) throw new IOException(finalCollision + " Copy was not committed; choose another name.");
					PlayerThemeFolder.SafeAssetPath(destinationRoot, name);
					// Directory.Move throws rather than overwrites if the target already exists.
					Directory.Move(staging, Path.Combine(destinationRoot, name));
					WindowFrameTelemetry.LogPlayerTheme("EXPORT_COMMITTED", null, null, true);
					// Clearing staging keeps the finally block from deleting the folder that was
					// just published.
					staging = null; folderName = name; return true;
				}
				catch (Exception exception) { WindowFrameTelemetry.LogPlayerTheme("EXPORT_FAILED", null, null, false); error = PlayerThemeReport.Failure(exception) + " Stage: " + stage + "."; return false; }
				finally { if (staging != null && Directory.Exists(staging)) { try { Directory.Delete(staging, true); WindowFrameTelemetry.LogPlayerTheme("EXPORT_STAGING_REMOVED", null, null, true); } catch (IOException) { WindowFrameTelemetry.LogPlayerTheme("EXPORT_STAGING_CLEANUP_FAILED", null, null, false); } catch (UnauthorizedAccessException) { WindowFrameTelemetry.LogPlayerTheme("EXPORT_STAGING_CLEANUP_FAILED", null, null, false); } } }
			}
		}

		/// <summary>
		/// Blits the source into a temporary sRGB ARGB32 render texture and reads it back, so the
		/// source does not need to be CPU-readable or in an encodable format. The previous active
		/// render texture is restored and the temporaries are released even if encoding throws.
		/// Destroy is used in play mode and DestroyImmediate otherwise.
		/// </summary>
		static byte[] Encode(Texture2D source)
		{
			using (WindowFrameTelemetry.OperationScope operation = WindowFrameTelemetry.Measure("THEME_IMAGE_ENCODE", TelemetryChannel.WindowGeometry, nameof(PlayerThemeExporter))) { RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB); RenderTexture previous = RenderTexture.active; Texture2D readable = null; try { Graphics.Blit(source, temp); RenderTexture.active = temp; readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false); readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0); readable.Apply(); return readable.EncodeToPNG(); } finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); if (readable != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(readable); else UnityEngine.Object.DestroyImmediate(readable); } } }
		}
	}
}
