/*
 * Resolves which theme ID a saved setting selects. TryResolve fails only when the built-in list is
 * missing, has an invalid or duplicate entry, or has no default or several defaults. Past that
 * check it always succeeds and returns a reason.
 */
using System;
using System.Collections.Generic;
namespace CALRERA.WindowFramework.Theming
{
    public static class PlayerThemeSelection
    {
        public static bool TryResolve(IReadOnlyList<WindowFrameTheme> builtIns,PlayerThemeCatalog players,string savedId,int legacyIndex,out string resolvedId,out string reason)
        { resolvedId=null;reason=null;if(builtIns==null){reason="Built-in theme configuration is missing.";return false;}
          WindowFrameTheme configuredDefault=null;var ids=new HashSet<string>(StringComparer.Ordinal);
          foreach(WindowFrameTheme theme in builtIns){ if(theme==null||theme.themeStyleSheet==null||string.IsNullOrEmpty(theme.StableId)||!theme.StableId.StartsWith("builtin-",StringComparison.Ordinal)||!ids.Add(theme.StableId)){reason="Built-in themes require unique saved IDs and valid stylesheets.";return false;}if(theme.isDefault){if(configuredDefault!=null){reason="Multiple configured default themes.";return false;}configuredDefault=theme;}}
          if(configuredDefault==null){reason="No configured default theme.";return false;}
          // With no saved ID, an in-range legacy index picks that built-in. For example, with
          // three themes index 2 yields builtIns[2], while 3 or -1 selects the default.
          if(string.IsNullOrEmpty(savedId)){if(legacyIndex>=0&&legacyIndex<builtIns.Count){resolvedId=builtIns[legacyIndex].StableId;reason="Migrated shipped legacy index.";return true;}resolvedId=configuredDefault.StableId;reason="Invalid legacy index; configured default selected.";return true;}
          Theming.PlayerThemeFolder folder;
          // A saved ID is kept if it names a built-in or, when a catalog is given, a player theme.
          if(ids.Contains(savedId)||players!=null&&players.TryGet(savedId,out folder)){resolvedId=savedId;reason="Saved stable selection retained.";return true;}
          resolvedId=configuredDefault.StableId;reason="Saved theme unavailable; configured default selected.";return true;
        }
    }
}
