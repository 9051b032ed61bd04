// Stand-in for the metadata of WPF's PresentationFramework, which these machines lack at run time:
// an assembly of that name holding the ThemeInfo attribute, so that reading the plug-in's assembly
// attributes (as Host does for its environment) works where WPF itself can't run. Nothing of WPF runs.
using System.Reflection;
using System.Reflection.Emit;

namespace FennoNex.Stubs;

public static class WpfMetadata
{
  /// <summary>Answers a failed load of PresentationFramework with the stand-in; on Windows the real one loads first.</summary>
  public static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
    new AssemblyName(e.Name).Name == "PresentationFramework" ? Build(new AssemblyName(e.Name)) : null;

  static Assembly? _built;

  static Assembly Build(AssemblyName name)
  {
    if (_built != null) return _built;
    var module = AssemblyBuilder.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run).DefineDynamicModule(name.Name!);
    var location = module.DefineEnum("System.Windows.ResourceDictionaryLocation", TypeAttributes.Public, typeof(int));
    location.DefineLiteral("None", 0);
    location.DefineLiteral("SourceAssembly", 1);
    location.DefineLiteral("ExternalAssembly", 2);
    var locationType = location.CreateType();
    var attribute = module.DefineType("System.Windows.ThemeInfoAttribute", TypeAttributes.Public | TypeAttributes.Sealed, typeof(Attribute));
    var il = attribute.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [locationType, locationType]).GetILGenerator();
    il.Emit(OpCodes.Ldarg_0);
    il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!);
    il.Emit(OpCodes.Ret);
    attribute.CreateType();
    return _built = module.Assembly;
  }
}
