/*
 * Loads one player theme folder. It checks the folder name and path, reads and parses theme.json,
 * then reads, measures and decodes each image declared by the manifest and by any extension
 * registry, and keeps the textures in a container that owns them. Paths pass through
 * SafeAssetPath, CheckContainment and RejectLinks before any file is opened, and ReadBounded caps
 * and completes each read. A missing image file or a bad header becomes a manifest issue and that
 * token keeps its default. Other I/O or path failures reject the whole theme. Dispose destroys the
 * owned textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Theming.Json;
using UnityEngine;
using V=CALRERA.WindowFramework.Theming.PlayerThemeTokenCatalog;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>A loaded folder that owns one manifest and its decoded images.</summary>
    public sealed class PlayerThemeFolder : IDisposable
    {
        /// <summary>Decoded bytes one folder may hold, cursor copies counted (a 4096×4096 image).</summary>
        public const long MaximumDecodedBytes=64L*1024*1024;
        /// <summary>
        /// Holds every texture this folder created, so Dispose can destroy them; the theme values,
        /// Preview and ExtensionImages only reference entries in this list.
        /// </summary>
        private readonly List<Texture2D> _textures=new List<Texture2D>();
        /// <summary>
        /// Maps an extension owner name to image names under that owner; entries are added with a
        /// null texture before decoding and filled in only when that image loads.
        /// </summary>
        internal readonly Dictionary<string,Dictionary<string,Texture2D>> ExtensionImages=new Dictionary<string,Dictionary<string,Texture2D>>(StringComparer.Ordinal);
        public PlayerThemeManifest Manifest{get; private set;}
        public string DirectoryPath{get; private set;}
        public bool IsDisposed{get; private set;}
        /// <summary>
        /// Sum of the per-image costs counted against MaximumDecodedBytes, each distinct file
        /// counted once.
        /// </summary>
        public long DecodedBytes{get; private set;}
        public Texture2D Preview{get; private set;}

        /// <summary>
        /// Loads without an extension registry, so only images the manifest itself declares are
        /// read.
        /// </summary>
        public static bool TryLoad(string themesRoot,string folderName,out PlayerThemeFolder theme,out string error)
        { return TryLoad(themesRoot,folderName,null,out theme,out error); }

        /// <summary>
        /// Returns true with a theme even when some images failed, those failures appearing in
        /// Manifest.Issues; returns false with a message when the manifest is rejected or a caught
        /// structural error occurs, disposing the partial container in both cases.
        /// </summary>
        public static bool TryLoad(string themesRoot,string folderName,PlayerThemeExtensionRegistry extensions,out PlayerThemeFolder theme,out string error)
        {
            // The telemetry scope spans the whole load; the finally block below logs the outcome
            // and how many textures were created.
            using(var telemetry=WindowFrameTelemetry.Measure("THEME_FOLDER_LOAD",TelemetryChannel.WindowGeometry,"PlayerThemeFolder"))
            {
            theme=null;error=null;var container=new PlayerThemeFolder();
            try
            {
                // The name must be one path component: non-empty, at most 100 characters, without
                // separators or invalid file name characters, and not "." or "..".
                if(string.IsNullOrEmpty(folderName)||folderName.Length>100||folderName.IndexOfAny(Path.GetInvalidFileNameChars())>=0||folderName.Contains("/")||folderName.Contains("\\")||folderName=="."||folderName=="..") throw new IOException("Unsafe theme folder name.");
                string root=Path.GetFullPath(themesRoot);RejectLinks(root);
                // Resolving the combined path and checking it lies under the root keeps the theme
                // folder inside the themes root; links are checked only after containment holds.
                string folder=Path.GetFullPath(Path.Combine(root,folderName));CheckContainment(root,folder);RejectLinks(folder);
                container.DirectoryPath=folder;
                string manifestPath=SafeAssetPath(folder,"theme.json");
                // The decoder throws on invalid UTF-8 with a DecoderFallbackException, an
                // ArgumentException subclass caught below; ReadBounded refuses an empty file or
                // one over the manifest limit.
                string text=new UTF8Encoding(false,true).GetString(ReadBounded(manifestPath,PlayerThemeManifest.MaximumBytes));
                // A leading byte order mark is dropped so the JSON parser starts at the first real
                // character.
                if(text.Length>0&&text[0]==0xFEFF)text=text.Substring(1);
                if(!PlayerThemeManifest.TryParse(text,out var manifest,out error)){container.Dispose();return false;}
                // ApplyFolderName can throw IOException for an invalid folder-derived name, which
                // rejects the theme.
                container.Manifest=manifest;manifest.ApplyFolderName(folderName);
                var images=new Dictionary<string,string>(StringComparer.Ordinal);
                // Manifest-owned images go in first; if an extension declares a key already
                // present, Add throws ArgumentException and the outer handler rejects the theme.
                foreach(var ownedImage in manifest.ImagePaths)images.Add(ownedImage.Key,ownedImage.Value);
                var declaredExtensionImages=new Dictionary<string,KeyValuePair<string,string>>(StringComparer.Ordinal);
                // The registry returns each extension image keyed by its full token, with the
                // owner name and the relative path as the pair.
                if(extensions!=null&&!extensions.TryDeclareImages(manifest,out declaredExtensionImages,out error)){container.Dispose();return false;}
                foreach(var extensionImage in declaredExtensionImages)
                {
                    images.Add(extensionImage.Key,extensionImage.Value.Value);
                    if(!container.ExtensionImages.TryGetValue(extensionImage.Value.Key,out var imagesByName))container.ExtensionImages.Add(extensionImage.Value.Key,imagesByName=new Dictionary<string,Texture2D>(StringComparer.Ordinal));
                    // The name is the key minus the "extension:<owner>:" prefix; for key
                    // extension:acme.hud:badge and owner acme.hud it is badge, stored with a null
                    // texture until decoding succeeds.
                    imagesByName.Add(extensionImage.Key.Substring(("extension:"+extensionImage.Value.Key+":").Length),null);
                }
                // Keys are resolved file paths compared case-insensitively, so two tokens pointing
                // at the same file share one texture and one cost.
                long decoded=0;var loaded=new Dictionary<string,Texture2D>(StringComparer.OrdinalIgnoreCase);
                var textureSemantics=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Files used by cursor tokens are collected before the loop, so a file shared with
                // a non-cursor token is still decoded the cursor way.
                foreach(var entry in images)if(entry.Key.StartsWith("--wfw-cursor-",StringComparison.Ordinal))textureSemantics.Add(SafeAssetPath(folder,entry.Value));
                foreach(var entry in images)
                {
                    string displayToken=entry.Key;
                    // Convert framework token paths back to public keys in diagnostics.
                    foreach(V.Entry v in V.Entries)if(v.Token==entry.Key){displayToken=v.Key;break;}
                    // owned is non-null only while a new texture is not yet handed to the
                    // container; the finally block destroys it if an exception stops the hand-off.
                    Texture2D owned=null;
                    try
                    {
                    string source=SafeAssetPath(folder,entry.Value);
                    if(!loaded.TryGetValue(source,out var texture))
                    {
                        // Image reads have no size cap of their own; a file too large for an int
                        // fails the checked cast with OverflowException.
                        byte[] bytes=ReadBounded(source);
                        int rawW,rawH;
                        // Header dimensions are read before decoding so the budget is checked
                        // without allocating the full image.
                        try{ReadDimensions(bytes,Path.GetExtension(source),out rawW,out rawH);}
                        catch(OverflowException){throw new InvalidDataException("Image dimensions cannot be represented by the decoder.");}
                        catch(IOException){throw new InvalidDataException("Image header is corrupt or unsupported. Replace it with a valid PNG/JPG.");}
                        if(rawW<1||rawH<1)throw new InvalidDataException("Image dimensions must be positive.");
                        bool linear=textureSemantics.Contains(source);
                        // Four bytes per RGBA32 pixel, doubled for cursor images: a 256×256 cursor
                        // costs 256*256*4*2 = 524,288 bytes, a 1024×1024 plain image 4,194,304.
                        long cost=checked((long)rawW*rawH*4*(linear?2:1));
                        // The running total, this image included, must stay within the budget
                        // before anything is decoded; a long overflow reaches the outer handler.
                        if(checked(decoded+cost)>MaximumDecodedBytes)throw new InvalidDataException("Images exceed the 64 MiB decode budget. Use smaller images.");
                        // Created at 2×2; LoadImage resizes it to the decoded image.
                        owned=new Texture2D(2,2,TextureFormat.RGBA32,false);
                        // The third argument marks plain images non-readable, so cursor textures
                        // keep a CPU-side copy, which is why their cost is doubled.
                        if(!ImageConversion.LoadImage(owned,bytes,!linear))throw new InvalidDataException("Image decoding failed. Replace it with a valid PNG/JPG.");
                        // This throws IOException rather than InvalidDataException, so a size
                        // mismatch rejects the whole theme instead of being recorded as an issue.
                        if(owned.width!=rawW||owned.height!=rawH)throw new IOException("Image decoded dimensions mismatch; theme rejected.");
                        // Ownership moves to _textures before owned is cleared, and the cost is
                        // added only after a successful decode.
                        texture=owned;texture.name="PlayerThemeImage";container._textures.Add(texture);owned=null;decoded+=cost;loaded.Add(source,texture);
                    }
                    KeyValuePair<string,string> declaredExtension;
                    // An extension image fills its owner map, "preview" becomes Preview, and any
                    // other key is a catalog token written into the manifest values.
                    if(declaredExtensionImages.TryGetValue(entry.Key,out declaredExtension))
                        container.ExtensionImages[declaredExtension.Key][entry.Key.Substring(("extension:"+declaredExtension.Key+":").Length)]=texture;
                    else if(entry.Key=="preview")container.Preview=texture;else manifest.Values.SetTexture(entry.Key,texture);
                    }
                    catch(FileNotFoundException){manifest.RecordIssue(displayToken,"Image file is missing. Check the relative filename.");}
                    catch(DirectoryNotFoundException){manifest.RecordIssue(displayToken,"Image directory is missing. Check the relative filename.");}
                    catch(InvalidDataException conversion){manifest.RecordIssue(displayToken,conversion.Message);}
                    finally
                    {
                        // Destroy is deferred to the end of the frame in play mode; outside play
                        // mode DestroyImmediate is required.
                        if(owned!=null)
                        { if(Application.isPlaying)UnityEngine.Object.Destroy(owned);else UnityEngine.Object.DestroyImmediate(owned); }
                    }
                }
                // Reached even when every image failed; the container is still returned with the
                // issues on its manifest.
                container.DecodedBytes=decoded;theme=container;return true;
            }
            catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is OverflowException||exception is NotSupportedException||exception is OutOfMemoryException)
            {
                // Disposal destroys any textures already decoded; the error text comes from
                // PlayerThemeReport.Failure.
                container.Dispose();error=PlayerThemeReport.Failure(exception);return false;
            }
            finally{WindowFrameTelemetry.LogOperation("THEME_FOLDER_LOAD_END",TelemetryChannel.WindowGeometry,"PlayerThemeFolder",theme==null?"Rejected":"Loaded",-1,container._textures.Count);}
            }
        }

        /// <summary>
        /// Accepts only forward-slash relative paths with no empty, "." or ".." segment and no
        /// colon or backslash, then confirms the resolved path stays inside the folder and crosses
        /// no link.
        /// </summary>
        public static string SafeAssetPath(string folder,string relative)
        {
            if(string.IsNullOrEmpty(relative)||relative.Contains(":")||relative.Contains("\\")||Path.IsPathRooted(relative))throw new IOException("Asset path must be relative.");
            foreach(string part in relative.Split('/'))if(part==""||part=="."||part=="..")throw new IOException("Unsafe asset path segment.");
            string full=Path.GetFullPath(Path.Combine(folder,relative));CheckContainment(folder,full);RejectLinks(full);return full;
        }
        private static void CheckContainment(string folder,string path)
        {
            // The trailing separator stops a sibling such as themes/ab from passing as a child of
            // themes/a.
            string parent=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            // Case is ignored when the platform separator is a backslash; otherwise the comparison
            // is ordinal.
            if(!path.StartsWith(parent,Path.DirectorySeparatorChar=='\\'?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))throw new IOException("Asset escapes theme folder.");
        }
        /// <summary>
        /// Checks the path and each ancestor up to the filesystem root for the reparse-point
        /// attribute; components that don't exist yet are skipped, so it also works before a
        /// directory is created.
        /// </summary>
        private static void RejectLinks(string path)
        {
            string cur=Path.GetFullPath(path);
            while(!string.IsNullOrEmpty(cur))
            {
                try{if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked/reparse paths are not supported. Remove the link and refresh; theme was not applied.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
                cur=Path.GetDirectoryName(cur);
            }
        }
        private static byte[] ReadBounded(string path,int? maximum=null)
        {
            RejectLinks(path);
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // Empty files are refused as well as files over the optional limit.
                if(stream.Length<=0||(maximum.HasValue&&stream.Length>maximum.Value))throw new IOException("File size outside supported representation.");
                byte[] bytes=new byte[checked((int)stream.Length)];int read=0;
                // Stream.Read may return fewer bytes than asked, so reading loops; a zero return
                // before the buffer is full means the file ended early.
                while(read<bytes.Length){int n=stream.Read(bytes,read,bytes.Length-read);if(n==0)throw new IOException("Truncated file.");read+=n;}
                return bytes;
            }
        }

        /// <summary>
        /// Requires an absolute path whose parent exists and is not linked, creates the directory
        /// if absent, validates it again, and returns the full path.
        /// </summary>
        public static string EnsureDirectory(string directory)
        {
            if(string.IsNullOrWhiteSpace(directory)||!Path.IsPathRooted(directory))throw new IOException("Theme root must be an absolute configured local directory.");
            string full=Path.GetFullPath(directory),parent=Path.GetDirectoryName(full);
            if(string.IsNullOrEmpty(parent))throw new IOException("Theme root must be a child of an existing local directory.");
            RejectLinks(full);ValidateDirectory(parent);
            if(File.Exists(full))throw new IOException("Theme root is occupied by a file.");
            Directory.CreateDirectory(full);ValidateDirectory(full);return full;
        }
        public static void ValidateDirectory(string directory)
        {
            RejectLinks(directory);if(!Directory.Exists(directory))throw new IOException("Theme root directory is missing.");
        }
        /// <summary>
        /// Reads width and height from the header only; the format is chosen by the file extension,
        /// not by content.
        /// </summary>
        private static void ReadDimensions(byte[] bytes,string extension,out int width,out int height)
        {
            width=height=0;
            if(extension.Equals(".png",StringComparison.OrdinalIgnoreCase))
            {
                // 33 bytes covers the signature, the IHDR length and type, its 13 data bytes and
                // its CRC.
                byte[] sig={137,80,78,71,13,10,26,10};if(bytes.Length<33)throw new IOException("Truncated PNG header.");
                for(int i=0;i<sig.Length;i++)if(bytes[i]!=sig[i])throw new IOException("PNG signature mismatch.");
                if(bytes[12]!='I'||bytes[13]!='H'||bytes[14]!='D'||bytes[15]!='R')throw new IOException("PNG IHDR missing.");
                // Big-endian 32-bit width; a top byte of 128 or more makes the int negative, so
                // the checked uint cast throws OverflowException, which the caller reports as
                // unrepresentable dimensions.
                width=(int)checked((uint)((bytes[16]<<24)|(bytes[17]<<16)|(bytes[18]<<8)|bytes[19]));
                height=(int)checked((uint)((bytes[20]<<24)|(bytes[21]<<16)|(bytes[22]<<8)|bytes[23]));return;
            }
            if(!extension.Equals(".jpg",StringComparison.OrdinalIgnoreCase)&&!extension.Equals(".jpeg",StringComparison.OrdinalIgnoreCase))throw new IOException("Unsupported image format.");
            if(bytes.Length<4||bytes[0]!=0xFF||bytes[1]!=0xD8)throw new IOException("JPEG signature mismatch.");
            int p=2;
            // Walks segments: each starts with 0xFF, extra 0xFF fill bytes are skipped, and the
            // marker byte follows.
            while(p<bytes.Length)
            {
                if(bytes[p++]!=0xFF)throw new IOException("Invalid JPEG segment.");
                while(p<bytes.Length&&bytes[p]==0xFF)p++;
                if(p>=bytes.Length)break;
                // End of image or start of scan ends the walk without a size; standalone markers
                // carry no length field and are skipped.
                int marker=bytes[p++];if(marker==0xD9||marker==0xDA)break;if(marker==0x01||(marker>=0xD0&&marker<=0xD7))continue;
                if(p+2>bytes.Length)break;
                // The big-endian length counts its own two bytes, so it must be at least 2 and fit
                // in the buffer.
                int length=(bytes[p]<<8)|bytes[p+1];if(length<2||p+length>bytes.Length)throw new IOException("Truncated JPEG segment.");
                // Only baseline, extended sequential and progressive frame headers are read; other
                // frame types are skipped, and the walk ends in the error below if none of these
                // is found.
                if(marker==0xC0||marker==0xC1||marker==0xC2)
                {
                    if(length<8)throw new IOException("Invalid JPEG frame.");
                    // After the length come one precision byte, then the 16-bit height, then the
                    // 16-bit width.
                    height=(bytes[p+3]<<8)|bytes[p+4];width=(bytes[p+5]<<8)|bytes[p+6];return;
                }
                p+=length;
            }
            throw new IOException("Supported JPEG frame missing.");
        }

        /// <summary>
        /// Repeated calls do nothing; references are cleared before the textures are destroyed, and
        /// entries already destroyed compare equal to null and are skipped.
        /// </summary>
        public void Dispose()
        {
            if(IsDisposed)return;IsDisposed=true;Preview=null;foreach(var imagesByName in ExtensionImages.Values)imagesByName.Clear();ExtensionImages.Clear();
            foreach(Texture2D texture in _textures)if(texture!=null){if(Application.isPlaying)UnityEngine.Object.Destroy(texture);else UnityEngine.Object.DestroyImmediate(texture);}
            _textures.Clear();
        }
    }
}
