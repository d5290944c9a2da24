using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
// Tool of the engine stand-in (not built with it): lists the GodotSharp members that the game's files use, by compiling
// them against the real GodotSharp 4.4.1 with Roslyn. Args: a file holding the paths of the .cs files, the output file
// (../gen/scan.txt). The paths of the files in the build: dotnet msbuild Game.csproj -getItem:Compile
class Scan {
  static void Main(string[] a) {
    var files = File.ReadAllLines(a[0]).Where(f => f.Trim() != "").ToList();
    var trees = files.Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), new CSharpParseOptions(LanguageVersion.CSharp12), f)).ToList();
    var home = Environment.GetEnvironmentVariable("HOME");
    var refDir = Directory.GetDirectories(home + "/.nuget/packages/microsoft.netcore.app.ref").OrderBy(x => x).First(d => d.Contains("8.")) + "/ref/net8.0";
    var refs = Directory.GetFiles(refDir, "*.dll").Select(f => MetadataReference.CreateFromFile(f)).ToList();
    refs.Add(MetadataReference.CreateFromFile(home + "/.nuget/packages/godotsharp/4.4.1/lib/net8.0/GodotSharp.dll"));
    var comp = CSharpCompilation.Create("scan", trees, refs, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true));
    var used = new SortedDictionary<string, SortedSet<string>>();
    void Add(ISymbol s) {
      if (s == null) return;
      if (s is IMethodSymbol ms && ms.ReducedFrom != null) s = ms.ReducedFrom;
      if (s is IMethodSymbol m2 && m2.IsGenericMethod) s = m2.OriginalDefinition;
      if (s.ContainingAssembly?.Name != "GodotSharp") return;
      if (s is ITypeSymbol ts) { AddType(ts); return; }
      var t = s.ContainingType; if (t == null) return;
      t = t.OriginalDefinition;
      AddType(t);
      var name = s is IMethodSymbol m && m.MethodKind == MethodKind.Constructor ? t.Name : s.Name;
      if (s is IMethodSymbol mm && (mm.MethodKind is MethodKind.UserDefinedOperator or MethodKind.Conversion)) name = "op";
      if (s is IPropertySymbol p && p.IsIndexer) name = "Item";
      if (s is IMethodSymbol acc && acc.AssociatedSymbol != null) name = acc.AssociatedSymbol.Name;
      used[Key(t)].Add(name);
    }
    void AddType(ITypeSymbol t) {
      if (t == null) return;
      if (t is IArrayTypeSymbol at) { AddType(at.ElementType); return; }
      if (t is ITypeParameterSymbol) return;
      if (t is INamedTypeSymbol nt && nt.IsGenericType && !SymbolEqualityComparer.Default.Equals(nt, nt.OriginalDefinition)) { foreach (var ta in nt.TypeArguments) AddType(ta); t = nt.OriginalDefinition; }
      if (t.ContainingAssembly?.Name != "GodotSharp") return;
      if (!used.ContainsKey(Key(t))) used[Key(t)] = new();
      if (t.ContainingType != null) AddType(t.ContainingType);
    }
    foreach (var tree in trees) {
      var model = comp.GetSemanticModel(tree);
      foreach (var node in tree.GetRoot().DescendantNodes()) {
        if (node is ExpressionSyntax || node is ConstructorInitializerSyntax || node is AttributeSyntax || node is ParameterSyntax || node is TypeSyntax) {
          var si = model.GetSymbolInfo(node);
          Add(si.Symbol); foreach (var c in si.CandidateSymbols) Add(c);
          if (node is ExpressionSyntax ex) { var conv = model.GetConversion(ex); if (conv.IsUserDefined) Add(conv.MethodSymbol); AddType(model.GetTypeInfo(ex).Type); }
        }
        if (node is MethodDeclarationSyntax md) { var ms = model.GetDeclaredSymbol(md); if (ms?.OverriddenMethod != null) { var o = ms.OverriddenMethod; while (o.OverriddenMethod != null) o = o.OverriddenMethod; Add(o); } }
        if (node is PropertyDeclarationSyntax pd) { var ps = model.GetDeclaredSymbol(pd); if (ps?.OverriddenProperty != null) Add(ps.OverriddenProperty); }
        if (node is ClassDeclarationSyntax cd) { var cs = model.GetDeclaredSymbol(cd); for (var b = cs?.BaseType; b != null; b = b.BaseType) AddType(b); }
      }
    }
    using var w = new StreamWriter(a[1]);
    w.WriteLine("# scanned");
    foreach (var kv in used) {
      w.WriteLine(kv.Key);
      var shortName = kv.Key.Substring(kv.Key.LastIndexOf('.', kv.Key.Contains('<') ? kv.Key.IndexOf('<') : kv.Key.Length - 1) + 1);
      foreach (var m in kv.Value) w.WriteLine("   X " + shortName + "." + m);
    }
  }
  static string Key(ITypeSymbol t) {
    var s = t.ToDisplayString(new SymbolDisplayFormat(typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces, genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters));
    return s;
  }
}
