namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs
{
  using System.Reflection;


  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class ChangeLogDbScripts
  {

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal ChangeLogDbScripts() {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Shared.Storage.PostgreSql.Timelines.ChangeLogs.ChangeLogDbScripts", typeof(ChangeLogDbScripts).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }

    internal static string CreateChangeLogChangeTable {
      get {
        return ResourceManager.GetString("CreateChangeLogChangeTable", resourceCulture);
      }
    }

    internal static string CreateChangeLogContentTable {
      get {
        return ResourceManager.GetString("CreateChangeLogContentTable", resourceCulture);
      }
    }

    internal static string CreateEntityChangeByEntityIdIndexTable {
      get {
        return ResourceManager.GetString("CreateEntityChangeByEntityIdIndexTable", resourceCulture);
      }
    }

    internal static string CreateEntityChangeByEntityTypeAndIdIndexTable {
      get {
        return ResourceManager.GetString("CreateEntityChangeByEntityTypeAndIdIndexTable", resourceCulture);
      }
    }

    internal static string CreateEntityKeyIndexTable {
      get {
        return ResourceManager.GetString("CreateEntityKeyIndexTable", resourceCulture);
      }
    }

    internal static string CreateEntityReferenceCountIndexTable {
      get {
        return ResourceManager.GetString("CreateEntityReferenceCountIndexTable", resourceCulture);
      }
    }

    internal static string CreateEntitySourceMapTable {
      get {
        return ResourceManager.GetString("CreateEntitySourceMapTable", resourceCulture);
      }
    }
  }
}
