#nullable enable
using System;
namespace CALRERA.WindowFramework.Theming.Json{public sealed class JsonParseException:FormatException{public int LineNumber{get;}public int LinePosition{get;}public JsonParseException(string message,int lineNumber,int linePosition):base(message+" Line "+lineNumber+", position "+linePosition+"."){LineNumber=lineNumber;LinePosition=linePosition;}}}
