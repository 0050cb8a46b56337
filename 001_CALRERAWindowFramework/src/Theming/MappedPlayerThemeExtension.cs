/*
 * Validates, repairs, applies and exports one developer-declared theme section against a
 * DeveloperThemeDefinition. TryRecover parses the section JSON and rejects it outright for unknown
 * keys, unsafe image paths or size budgets; otherwise it drops invalid values and records an issue
 * for each. Validate treats any issue as failure, and Read uses Validate before parsing the
 * section for Apply, ApplyWithAssets and DeclareImages. Resolve turns a section, or none, into one
 * typed value per setting, and Bind hands these values to a DeveloperThemeBinding that stays in
 * _bindings until its handle is disposed. The Snapshot methods write the first live binding's
 * values, or the resolved defaults, back out as JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Theming.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    internal sealed class MappedPlayerThemeExtension:IPlayerThemeAssetExtension,
        IPlayerThemeExtension,IPlayerThemeRecoveryExtension
    {
        readonly DeveloperThemeDefinition _definition;
        readonly PlayerThemeValues _framework;
        public string Namespace{get{return _definition.Namespace;}}
        /// <summary>
        /// Live bindings in creation order; each Owned removes itself on Dispose, and
        /// SnapshotValues reads only index 0.
        /// </summary>
        readonly List<Owned> _bindings=new List<Owned>();
        internal MappedPlayerThemeExtension(DeveloperThemeDefinition definition,
            PlayerThemeValues framework)
        {
            // The definition is validated once here, before any section is processed against it.
            _definition=definition??throw new ArgumentNullException("definition");
            definition.Validate();_framework=framework;
        }
        /// <summary>
        /// Linear search by exact key; null means the key is undeclared, which RecoverCore treats
        /// as a hard error.
        /// </summary>
        DeveloperThemeDefinition.Setting Find(string key)
        {
            foreach(DeveloperThemeDefinition.Setting s in _definition.Settings)
                if(s.Key==key)return s;
            return null;
        }
        /// <summary>
        /// Accepts only a relative, forward-slash path of at most 256 characters with no empty, "."
        /// or ".." segment and no control character, ending in .png, .jpg or .jpeg in any case. For
        /// example, "skins/bg.PNG" passes, while "a//b.png" fails on its empty segment and
        /// "../b.png" fails on "..".
        /// </summary>
        static bool PortableImage(string path)
        {
            if(string.IsNullOrEmpty(path)||path.Length>256||path.IndexOf('\0')>=0||
                path.Contains(":")||path.Contains("\\")||path.StartsWith("/",StringComparison.Ordinal))return false;
            foreach(string c in path.Split('/'))
            if(c.Length==0||c=="."||c=="..")return false;
            foreach(char c in path)if(char.IsControl(c))return false;
            string x=System.IO.Path.GetExtension(path).ToLowerInvariant();
            return x==".png"||x==".jpg"||x==".jpeg";
        }
        /// <summary>
        /// Numbers must be Integer or Float JSON that passes AcceptsNumber. Colors must be strings
        /// of exactly #RRGGBB or #RRGGBBAA, so "#1A2B3C" passes and "#123" fails. Any other kind
        /// takes JSON null, which clears the image, or a portable path string.
        /// </summary>
        static bool Valid(DeveloperThemeDefinition.Setting setting,
            Json.JsonNode node)
        {
            if(setting.Kind=="number")
                return node!=null&&(node.Type==CALRERA.WindowFramework.Theming.Json.JsonKind.Integer||
                    node.Type==CALRERA.WindowFramework.Theming.Json.JsonKind.Float)&&
                    setting.AcceptsNumber((float)node);
            if(setting.Kind=="color")
                return node!=null&&node.Type==Json.JsonKind.String&&
                    System.Text.RegularExpressions.Regex.IsMatch((string)node,
                        @"\A#(?:[A-Fa-f0-9]{6}|[A-Fa-f0-9]{8})\z");
            return node!=null&&(node.Type==CALRERA.WindowFramework.Theming.Json.JsonKind.Null||
                (node.Type==CALRERA.WindowFramework.Theming.Json.JsonKind.String&&
                PortableImage((string)node)));
        }
        public bool TryRecover(string sectionJson,out string recoveredJson,
            out IReadOnlyList<string> issues,out string error)
        {
            using(WindowFrameTelemetry.Measure("DEV_SECTION_VALIDATE",
                TelemetryChannel.WindowGeometry,Namespace))
            {
                bool result=RecoverCore(sectionJson,out recoveredJson,out issues,out error);
                // The outcome is Validated when nothing was dropped, Recovered when some values
                // were omitted, and Rejected on failure. issues is never null here because
                // RecoverCore assigns it before any return.
                WindowFrameTelemetry.LogOperation("DEV_SECTION_RESULT",
                    TelemetryChannel.WindowGeometry,Namespace,result?
                        (issues.Count==0?"Validated":"Recovered"):"Rejected",-1,issues.Count);
                return result;
            }
        }
        bool RecoverCore(string sectionJson,out string recoveredJson,
            out IReadOnlyList<string> issues,out string error)
        {
            recoveredJson=null;
            error=null;
            var messages=new List<string>();
            // issues aliases messages, so a caller still sees the issues collected before a
            // failing return.
            issues=messages;
            try
            {
                JsonObject source=JsonObject.Parse(sectionJson);
                JsonObject accepted=new JsonObject();
                // The key budget is checked before iterating, so a 129-key section fails before
                // any key is inspected.
                if(source.Count>128)
                {
                    error="Developer section exceeds key budget.";
                    return false;
                }
                foreach(JsonProperty property in source.Properties())
                {
                    DeveloperThemeDefinition.Setting setting=Find(property.Name);
                    // An undeclared key fails the whole section instead of being dropped like an
                    // invalid value.
                    if(setting==null)
                    {
                        error=PlayerThemeReport.PlainText(
                            "Unknown developer setting key \""+property.Name+
                            "\" in extensions[\""+Namespace+
                            "\"]. Search theme.json for \""+property.Name+
                            "\"; theme was not applied.");
                        return false;
                    }
                    // A string image path that fails PortableImage is a hard error, while a
                    // non-string image value reaches Valid and is only dropped.
                    if(setting.Kind=="image"&&
                        property.Value.Type==JsonKind.String&&
                        !PortableImage((string)property.Value))
                    {
                        error="Unsafe or unsupported developer image path.";
                        return false;
                    }
                    bool valid;
                    // A throw inside Valid, such as from a conversion, counts as an invalid value
                    // rather than a failure.
                    try{valid=Valid(setting,property.Value);}
                    catch(Exception){valid=false;}
                    // Clones the value so the recovered output shares no nodes with the parsed
                    // source.
                    if(valid)accepted[property.Name]=property.Value.DeepClone();
                    else
                    {
                        // Up to 100 issues are recorded, and the 101st invalid value rejects the
                        // section.
                        if(messages.Count>=100)
                        {
                            error="Developer recovery exceeds issue budget.";
                            return false;
                        }
                        messages.Add(setting.Key+
                            ": Invalid override omitted; the configured USS default is used.");
                        WindowFrameTelemetry.LogPlayerTheme("DEV_FIELD_RECOVERED",
                            setting.Key,null,false,-1);
                    }
                }
                recoveredJson=accepted.ToString(JsonFormatting.None);
                return true;
            }
            catch(Exception){error="Malformed or excessive developer section JSON.";return false;}
        }
        /// <summary>
        /// This check is strict: the recovered JSON is discarded and the first issue becomes the
        /// error.
        /// </summary>
        public bool Validate(string sectionJson,out string error)
        {
            IReadOnlyList<string> issues;
            string recovered;
            if(!TryRecover(sectionJson,out recovered,out issues,out error))return false;
            if(issues.Count>0){error=issues[0];return false;}
            return true;
        }
        /// <summary>
        /// An invalid section throws ArgumentException carrying the validation error; a valid one
        /// is parsed a second time.
        /// </summary>
        JsonObject Read(string json)
        {
            string error;
            if(!Validate(json,out error))throw new ArgumentException(error);
            return JsonObject.Parse(json);
        }
        /// <summary>
        /// Builds one value per declared setting, in definition order. A missing key first tries
        /// the first rule for that key whose framework value resolves, and then the setting's
        /// default. A present value, including JSON null for images, always overrides.
        /// </summary>
        Dictionary<string,object> Resolve(JsonObject section,
            IReadOnlyDictionary<string,Texture2D> images)
        {
            var values=new Dictionary<string,object>(StringComparer.Ordinal);
            foreach(DeveloperThemeDefinition.Setting setting in _definition.Settings)
            {
                Json.JsonNode value=section==null?null:section[setting.Key];
                if(value==null)
                {
                    object shared=null;
                    bool mapped=false;
                    foreach(DeveloperThemeDefinition.Rule rule in _definition.Rules)
                        if(rule.Key==setting.Key&&
                            DeveloperThemeBinding.TryFrameworkValue(rule,_framework,out shared))
                        {mapped=true;break;}
                    // A mapped number that fails AcceptsNumber falls through to the setting's
                    // default instead of being used.
                    if(mapped&&(setting.Kind!="number"||
                        setting.AcceptsNumber((float)shared)))
                    {values.Add(setting.Key,shared);continue;}
                }
                if(setting.Kind=="number")
                    values.Add(setting.Key,value==null?setting.Number:(float)value);
                else if(setting.Kind=="color")
                {
                    Color color;
                    ColorUtility.TryParseHtmlString(value==null?setting.Text:(string)value,out color);
                    values.Add(setting.Key,color);
                }
                else
                {
                    // Images start from the declared texture. Explicit JSON null clears the image,
                    // and a path keeps the default unless images holds a non-null texture for this
                    // key.
                    Texture2D image=setting.Image;
                    if(value!=null&&value.Type==JsonKind.Null)image=null;
                    else if(value!=null)
                    {
                        // Apply passes no image map, so a section with an image path string throws
                        // here; only ApplyWithAssets can resolve image paths.
                        if(images==null)throw new InvalidOperationException(
                            "Developer image overrides require the validated folder context.");
                        Texture2D recovered;
                        if(images.TryGetValue(setting.Key,out recovered)&&recovered!=null)
                            image=recovered;
                    }
                    values.Add(setting.Key,image);
                }
            }
            return values;
        }
        /// <summary>
        /// A disposable handle returned to callers; clearing Owner makes a second Dispose do
        /// nothing.
        /// </summary>
        sealed class Owned:IDisposable
        {
            internal MappedPlayerThemeExtension Owner;
            internal DeveloperThemeBinding Binding;
            internal IReadOnlyDictionary<string,object> Values;
            public void Dispose()
            {
                if(Owner==null)return;
                Binding.Dispose();
                Owner._bindings.Remove(this);
                Owner=null;Binding=null;Values=null;
            }
        }
        IDisposable Bind(VisualElement scope,JsonObject section,
            IReadOnlyDictionary<string,Texture2D> images)
        {
            using(WindowFrameTelemetry.Measure("DEV_ADAPTER_APPLY",
                TelemetryChannel.WindowGeometry,Namespace))
            {
                try
                {
                    // Values are resolved before the binding is created, so a resolve failure
                    // leaves _bindings unchanged.
                    Dictionary<string,object> values=Resolve(section,images);
                    Owned owned=new Owned{Owner=this,Values=values,
                        Binding=new DeveloperThemeBinding(scope,_definition,values,_framework)};
                    _bindings.Add(owned);
                    WindowFrameTelemetry.LogPlayerTheme("DEV_ADAPTER_APPLIED",
                        null,scope,true,values.Count);
                    return owned;
                }
                catch
                {
                    // The failure is logged and rethrown, so callers still see the original
                    // exception.
                    WindowFrameTelemetry.LogPlayerTheme("DEV_ADAPTER_APPLY_FAILED",
                        null,scope,false,-1);
                    throw;
                }
            }
        }
        /// <summary>
        /// Passing a null section makes every setting use its mapped or declared default.
        /// </summary>
        internal IDisposable ApplyDefaults(VisualElement scope)
        {return Bind(scope,null,null);}
        public IDisposable Apply(VisualElement scope,string sectionJson)
        {return Bind(scope,Read(sectionJson),null);}
        public IDisposable ApplyWithAssets(VisualElement scope,string sectionJson,
            IReadOnlyDictionary<string,Texture2D> images)
        {return Bind(scope,Read(sectionJson),images);}
        /// <summary>
        /// Returns a key-to-path map of image settings set to strings, so the caller can load those
        /// textures for ApplyWithAssets. JSON null entries are left out.
        /// </summary>
        public IReadOnlyDictionary<string,string> DeclareImages(string sectionJson)
        {
            JsonObject section=Read(sectionJson);
            var paths=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(DeveloperThemeDefinition.Setting setting in _definition.Settings)
                if(setting.Kind=="image"&&
                    section[setting.Key]!=null&&
                    section[setting.Key].Type==JsonKind.String)
                    paths.Add(setting.Key,(string)section[setting.Key]);
            WindowFrameTelemetry.LogOperation("DEV_ADAPTER_IMAGES_DECLARED",
                TelemetryChannel.WindowGeometry,Namespace,"Validated",-1,paths.Count);
            return paths;
        }
        string SnapshotCore(Func<string,Texture2D,string> writeImage)
        {
            using(WindowFrameTelemetry.Measure("DEV_ADAPTER_SNAPSHOT",
                TelemetryChannel.WindowGeometry,Namespace))
            {
                try
                {
                    string result=SnapshotValues(writeImage);
                    WindowFrameTelemetry.LogOperation("DEV_ADAPTER_SNAPSHOT_COMPLETE",
                        TelemetryChannel.WindowGeometry,Namespace,"Exported",-1,
                        _definition.Settings.Count);
                    return result;
                }
                catch
                {
                    WindowFrameTelemetry.LogOperation("DEV_ADAPTER_SNAPSHOT_FAILED",
                        TelemetryChannel.WindowGeometry,Namespace,"Rejected",-1,-1);
                    throw;
                }
            }
        }
        /// <summary>
        /// Colors are written as #RRGGBBAA. Each image value, possibly null, is passed with its key
        /// to writeImage, and the returned string is stored.
        /// </summary>
        string SnapshotValues(Func<string,Texture2D,string> writeImage)
        {
            IReadOnlyDictionary<string,object> values=_bindings.Count>0?
                _bindings[0].Values:Resolve(null,null);
            JsonObject section=new JsonObject();
            foreach(DeveloperThemeDefinition.Setting setting in _definition.Settings)
            {
                if(setting.Kind=="number")
                    section[setting.Key]=(float)values[setting.Key];
                else if(setting.Kind=="color")
                    section[setting.Key]="#"+ColorUtility.ToHtmlStringRGBA((Color)values[setting.Key]);
                else
                {
                    // Snapshot passes no writer, so it throws whenever the definition declares any
                    // image setting.
                    if(writeImage==null)throw new InvalidOperationException(
                        "Complete image snapshots require the existing staging writer.");
                    section[setting.Key]=writeImage(setting.Key,(Texture2D)values[setting.Key]);
                }
            }
            return section.ToString(JsonFormatting.None);
        }
        public string Snapshot(VisualElement scope){return SnapshotCore(null);}
        public string SnapshotWithAssets(VisualElement scope,
            Func<string,Texture2D,string> writeImage)
        {return SnapshotCore(writeImage);}
    }
}
