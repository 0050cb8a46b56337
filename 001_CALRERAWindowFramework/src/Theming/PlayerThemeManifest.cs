/*
 * Parses a theme.json text into a manifest holding the theme's identity, colors, numbers, font
 * choice and relative image paths. TryParse separates two kinds of failure. A wrong version, a bad
 * id or name, an unknown group or key, a non-object group, an unsafe image path or malformed JSON
 * rejects the whole manifest. A bad value for a known key is recorded as an issue and that setting
 * keeps its default. The folder loader reads ImagePaths after parsing, then calls ApplyFolderName
 * and RecordIssue on the returned manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CALRERA.WindowFramework.Theming.Json;
using UnityEngine;
using V=CALRERA.WindowFramework.Theming.PlayerThemeTokenCatalog;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>Strict schema 1 data-only contract. No dependencies, scripts, or code.</summary>
    public sealed class PlayerThemeManifest
    {
        /// <summary>
        /// The limit is in UTF-8 bytes and also caps the file read in the folder loader.
        /// </summary>
        public const int MaximumBytes=256*1024;
        private readonly List<string> _issues=new List<string>();
        /// <summary>
        /// Keys are "preview" or catalog tokens, not the dotted public keys.
        /// </summary>
        private readonly Dictionary<string,string> _imagePaths=new Dictionary<string,string>(StringComparer.Ordinal);
        /// <summary>
        /// The parsed document is kept so ToJson and GetExtensionData can return it as written.
        /// </summary>
        private JsonObject _source;
        public string Id{get; private set;}
        public string Name{get; private set;}
        public string Description{get; private set;}
        public string FontId{get; private set;}
        public bool UsesFolderName{get; private set;}
        public PlayerThemeValues Values{get;}=new PlayerThemeValues();
        /// <summary>
        /// Has an effect only when nameSource was "folder"; an invalid name throws IOException,
        /// which makes the folder load fail.
        /// </summary>
        internal void ApplyFolderName(string name)
        {
            if(UsesFolderName)
            {
                string error;
                if(!PlayerThemeNaming.Validate(name,out error))throw new IOException(error);
                Name=name;
            }
        }

        /// <summary>Managed validation issues for diagnostics.</summary>
        public IReadOnlyList<string> Issues=>_issues.AsReadOnly();
        /// <summary>
        /// Formats a per-field message, adding the offending value when one is given, cuts it to
        /// 512 characters, drops exact duplicates and stops adding after 100 issues.
        /// </summary>
        internal void RecordIssue(string key,string reason,JsonNode invalidValue=null)
        {
            string reported=PlayerThemeReport.PlainText(key+": "+reason);
            if(invalidValue!=null)
            {
                // Strings are quoted and shortened, integers, floats and null use their JSON text,
                // and objects, arrays or other kinds show only their kind.
                string value=invalidValue.Type==JsonKind.String?QuoteInput((string)invalidValue):invalidValue.Type==JsonKind.Integer||invalidValue.Type==JsonKind.Float||invalidValue.Type==JsonKind.Null?invalidValue.ToString():invalidValue.Type+" value";
                reported=PlayerThemeReport.PlainText(key)+": invalid value "+value+". "+PlayerThemeReport.PlainText(reason);
            }
            string message=reported+" Configured default retained. Correct this field and refresh the theme.";
            if(message.Length>512)message=message.Substring(0,512);
            if(_issues.Count<100&&!_issues.Contains(message))_issues.Add(message);
        }
        /// <summary>
        /// Shows at most 128 characters, escapes backslashes and quotes, and appends an ellipsis
        /// when the text was cut.
        /// </summary>
        private static string QuoteInput(string text)
        {
            if(text==null)return "null";
            string shown=text.Length>128?text.Substring(0,128):text;string safe=shown.Length==0?"":PlayerThemeReport.PlainText(shown);
            return "\""+safe.Replace("\\","\\\\").Replace("\"","\\\"")+"\""+(text.Length>128?"…":"");
        }
        public IReadOnlyDictionary<string,string> ImagePaths=>_imagePaths;
        public JsonObject GetExtensionData()
        {
            var extensions=_source["extensions"] as JsonObject;
            // A deep clone is returned so callers cannot change the stored document; TryParse
            // already rejects a non-object extensions field, so null here means the field is
            // absent.
            return extensions==null?new JsonObject():(JsonObject)extensions.DeepClone();
        }
        public JsonObject GetExtensions(){return GetExtensionData();}
        public string ToJson(){return _source.ToString(JsonFormatting.Indented);}

        public static bool TryParse(string json,out PlayerThemeManifest manifest,out string error)
        {
            manifest=null;error=null;string badGroup=null,badField=null;
            try
            {
                // The size limit is checked in encoded bytes, the same measure the file read uses.
                if(json==null||Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw new FormatException("Manifest exceeds 256 KiB or is null.");
                var source=JsonObject.Parse(json);
                // formatVersion must have the JSON integer kind and equal 1.
                if(source["formatVersion"]?.Type!=JsonKind.Integer||(int)source["formatVersion"]!=1)throw new FormatException("formatVersion must be 1.");
                var parsed=new PlayerThemeManifest{_source=source};
                parsed.Id=Text(source["id"],"id",80,true);
                // "player-" plus one leading character and up to 71 more gives at most 79
                // characters, within the 80 allowed by Text.
                if(!Regex.IsMatch(parsed.Id,@"\Aplayer-[a-z0-9][a-z0-9_-]{0,71}\z"))throw new FormatException("id must start with player- and use lowercase letters, digits, _ or -.");
                parsed.Name=Text(source["name"],"name",80,true);
                // description is optional and may be empty, but a present non-string value rejects
                // the manifest.
                parsed.Description=source["description"]==null?"":Text(source["description"],"description",512,false);
                // The fixed fields were read above; every other property must be preview,
                // nameSource, extensions or a catalog group.
                foreach(var property in source.Properties())
                {
                    if(property.Name=="formatVersion"||property.Name=="id"||property.Name=="name"||property.Name=="description")continue;
                    if(property.Name=="preview")
                    {
                        if(property.Value.Type!=JsonKind.Null)
                        {
                            string p=Text(property.Value,"preview",200,true);
                            // These checks match SafeAssetPath; the path is resolved and checked
                            // for containment again when the image is loaded.
                            if(p.Contains("\\")||p.Contains(":")||p.StartsWith("/",StringComparison.Ordinal))throw new IOException("Unsafe preview path; theme rejected.");
                            foreach(string part in p.Split('/'))if(part==""||part=="."||part=="..")throw new IOException("Unsafe preview path segment; theme rejected.");
                            string e=Path.GetExtension(p).ToLowerInvariant();
                            if(e!=".png"&&e!=".jpg"&&e!=".jpeg")throw new FormatException("Preview supports PNG/JPG only.");
                            parsed._imagePaths.Add("preview",p);
                        }
                        continue;
                    }
                    if(property.Name=="nameSource")
                    {
                        if(property.Value.Type!=JsonKind.String||(string)property.Value!="folder")throw new FormatException("nameSource must be folder when supplied.");
                        parsed.UsesFolderName=true;continue;
                    }
                    if(property.Name=="extensions")
                    {
                        var extensions=property.Value as JsonObject;if(extensions==null)throw new FormatException("extensions must be an object.");
                        // Only owner names and the object shape are checked here; the contents are
                        // left to the extension registry.
                        foreach(var owner in extensions.Properties())
                        {
                            if(!Regex.IsMatch(owner.Name,@"\A[a-z][a-z0-9_-]*\.[a-z0-9_.-]+\z")||owner.Name.Length>100||!(owner.Value is JsonObject))throw new FormatException("Extension namespaces require bounded dotted names and object values.");
                        }
                        continue;
                    }
                    bool gameState=false;
                    // A property g counts as a group when some catalog key begins with "g.".
                    foreach(V.Entry entry in V.Entries)if(entry.Key.StartsWith(property.Name+".",StringComparison.Ordinal)){gameState=true;break;}
                    // badGroup and badField feed the guided error message built in the outer
                    // catch.
                    if(!gameState){badGroup=property.Name;throw new FormatException("Unsupported framework group.");}
                    var group=property.Value as JsonObject; if(group==null)throw new FormatException("Theme groups must be objects.");
                    foreach(var member in group.Properties())
                    {
                        string key=property.Name+"."+member.Name;
                        // fontId is handled before the catalog lookup, and a bad value is an
                        // issue, not a rejection; 37 characters fits "font-" plus 32 hex digits.
                        if(key=="text.fontId")
                        {
                            try{string f=Text(member.Value,key,37,true);if(f!="panel-default"&&!Regex.IsMatch(f,@"\Afont-[a-f0-9]{32}\z"))throw new FormatException("Use panel-default or a shipped font identifier exported by this application.");parsed.FontId=f;continue;}catch(FormatException exception){parsed.RecordIssue(key,exception.Message,member.Value);continue;}
                        }
                        V.Entry meta;
                        // An unknown key inside a known group rejects the whole manifest.
                        if(!V.TryGet(key,out meta)){badGroup=property.Name;badField=member.Name;throw new FormatException("Unsupported framework key.");}
                        try
                        {
                            if(meta.Kind==V.ValueKind.Color)
                            {
                                // The regex limits input to exactly six or eight hex digits before
                                // ColorUtility parses it; 9 is the length of #RRGGBBAA.
                                string color=Text(member.Value,key,9,true);Color value;
                                if(!Regex.IsMatch(color,@"\A#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?\z")||!ColorUtility.TryParseHtmlString(color,out value))throw new FormatException(key+" requires #RRGGBB or #RRGGBBAA.");
                                parsed.Values.SetColor(meta.Token,value);
                            }
                            else if(meta.Kind==V.ValueKind.Number)
                            {
                                if(member.Value.Type!=JsonKind.Integer&&member.Value.Type!=JsonKind.Float)throw new FormatException(key+" requires a number.");
                                double number=(double)member.Value;
                                // Bounds are inclusive and NaN or infinity is refused; with a 0–10
                                // range, 12 is recorded as an issue and the default stays.
                                if(double.IsNaN(number)||double.IsInfinity(number)||number<meta.Minimum||number>meta.Maximum)throw new FormatException(key+" is outside "+meta.Minimum.ToString(CultureInfo.InvariantCulture)+"–"+meta.Maximum.ToString(CultureInfo.InvariantCulture)+".");
                                parsed.Values.SetNumber(meta.Token,(float)number);
                            }
                            else
                            {
                                // null stores an explicit null texture for the token and records
                                // no image path.
                                if(member.Value.Type==JsonKind.Null)
                                {
                                    parsed.Values.SetTexture(meta.Token,null);continue;
                                }
                                string image=Text(member.Value,key,200,true);
                                // Unsafe paths throw IOException, which the inner handler does not
                                // catch, so the whole manifest is rejected.
                                if(image.Contains("\\")||image.Contains(":")||image.StartsWith("/",StringComparison.Ordinal))throw new IOException("Unsafe image path; theme rejected.");
                                foreach(string part in image.Split('/'))if(part==""||part=="."||part=="..")throw new IOException("Unsafe image path segment; theme rejected.");
                                string ext=Path.GetExtension(image).ToLowerInvariant();
                                if(ext!=".png"&&ext!=".jpg"&&ext!=".jpeg")throw new FormatException(key+" supports PNG/JPG only.");
                                // Stored by token; the folder loader maps tokens back to public
                                // keys for its messages.
                                parsed._imagePaths.Add(meta.Token,image);
                            }
                        }
                        catch(Exception exception)when(exception is FormatException||exception is OverflowException||exception is InvalidCastException) { parsed.RecordIssue(key,exception.Message,member.Value); }
                    }
                }
                manifest=parsed;return true;
            }
            catch(Exception exception)when(exception is IOException||exception is FormatException||exception is ArgumentException||exception is OverflowException||exception is InvalidCastException)
            {
                var parse=exception as JsonParseException;
                // Parser exceptions report line and position, "Unsupported framework" messages
                // become guidance naming the bad group or field, and other messages are reduced to
                // plain text.
                error=parse!=null?"Malformed, duplicate, or over-depth JSON at line "+parse.LineNumber+", position "+parse.LinePosition+". Check syntax and unique field names; theme was not applied.":exception.Message.StartsWith("Unsupported framework",StringComparison.Ordinal)?(badField==null?"Unknown framework group "+QuoteInput(badGroup)+". Search theme.json for "+QuoteInput(badGroup)+". Use only portable theme catalog groups; theme was not applied.":"Unknown field "+QuoteInput(badField)+" in group "+QuoteInput(badGroup)+". Search theme.json for "+QuoteInput(badField)+". Use only portable theme catalog fields; theme was not applied."):PlayerThemeReport.PlainText(exception.Message);
                if(error.Length>512)error=error.Substring(0,512);return false;
            }
        }
        /// <summary>
        /// Requires a JSON string of at most maximum characters with no control characters;
        /// required also refuses empty or whitespace-only text.
        /// </summary>
        private static string Text(JsonNode token,string key,int maximum,bool required)
        {
            if(token==null||token.Type!=JsonKind.String)throw new FormatException(key+" requires a string.");
            string value=(string)token;
            if(value.Length>maximum||(required&&string.IsNullOrWhiteSpace(value)))throw new FormatException(key+" has invalid length.");
            foreach(char c in value)if(char.IsControl(c))throw new FormatException(key+" contains control characters.");
            return value;
        }
    }
}
