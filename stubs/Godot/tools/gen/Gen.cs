using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

// Tool of the engine stand-in (not built with it): reads the public declarations (names, signatures, base types, enum
// values) of the real GodotSharp 4.4.1 by reflection and writes stubs/Godot/Generated.cs with the members that the game
// calls: the types and members listed in ../../../../shared/godot-api-used.txt (read off the first commit), extra_types.txt,
// and scan.txt (written by ../scan from the files now in the build). Behaviour is not taken from Godot: generated
// properties keep their values and methods do nothing; members named in manual_types.txt / manual_members.txt are
// written by hand in stubs/Godot/Core.
// Run from this folder: dotnet run -- ../..        (and: dotnet run -- ../../Core colors  for Core/Colors.cs)
class Gen {
  static Assembly asm;
  static HashSet<Type> listed = new(), declared = new();
  static Dictionary<Type, HashSet<string>> want = new();
  static HashSet<string> manualTypes, manualMembers;
  static Dictionary<string,string> defaults;
  const BindingFlags BF = BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly;

  static void Main(string[] args) {
    asm = Assembly.LoadFrom(Environment.GetEnvironmentVariable("HOME")+"/.nuget/packages/godotsharp/4.4.1/lib/net8.0/GodotSharp.dll");
    string outDir = args[0];
    if (args.Length > 1 && args[1] == "colors") {
      var sbx = new StringBuilder("// Stand-in for the Godot engine (GodotSharp 4.4.1): named colors (values read from its public metadata).\nnamespace Godot\n{\n    public static class Colors\n    {\n");
      foreach (var p in asm.GetType("Godot.Colors").GetProperties(BindingFlags.Public|BindingFlags.Static)) {
        var c = p.GetValue(null); float F(string n) => (float)c.GetType().GetField(n).GetValue(c);
        uint u = (uint)Math.Round(F("R")*255)<<24 | (uint)Math.Round(F("G")*255)<<16 | (uint)Math.Round(F("B")*255)<<8 | (uint)Math.Round(F("A")*255);
        sbx.Append($"        public static Color {p.Name} => new(0x{u:X8});\n");
      }
      sbx.Append("    }\n}\n"); File.WriteAllText(Path.Combine(outDir, "Colors.cs"), sbx.ToString()); return;
    }
    manualTypes = File.ReadAllLines("manual_types.txt").Select(l=>l.Trim()).Where(l=>l!="" && !l.StartsWith("#")).ToHashSet();
    manualMembers = File.ReadAllLines("manual_members.txt").Select(l=>l.Trim()).Where(l=>l!="" && !l.StartsWith("#")).ToHashSet();
    defaults = File.ReadAllLines("defaults.txt").Where(l=>l.Contains('=')).ToDictionary(l=>l.Substring(0,l.IndexOf('=')).Trim(), l=>l.Substring(l.IndexOf('=')+1).Trim());
    Type cur = null; string curShort = null;
    foreach (var line in File.ReadAllLines(File.Exists("../../../../../shared/godot-api-used.txt") ? "../../../../../shared/godot-api-used.txt" : "/work/shared/godot-api-used.txt").Concat(File.ReadAllLines("extra_types.txt")).Concat(File.ReadAllLines("scan.txt"))) {
      var m = Regex.Match(line, @"^(Godot[\w\.<>, ]*?)(?: \(\d+\))?$");
      if (!m.Success) {
        if (cur == null || line.Trim() == "") continue;
        var mm = Regex.Match(line, "(?:^|[ (])" + Regex.Escape(curShort) + @"\.(\w+|this\[)");
        string mn = mm.Success ? mm.Groups[1].Value : line.Trim().Split(' ').Last();
        if (mn == "this[") mn = "Item";
        if (line.Contains("operator")) mn = "op";
        want[cur].Add(mn);
        continue;
      }
      var name = m.Groups[1].Value.Replace("<T>", "`1").Replace("<TKey, TValue>", "`2");
      var t = asm.GetType(name) ?? FindNested(name);
      if (t == null) { Console.Error.WriteLine("?? " + name); continue; }
      if (IsInternalNested(t)) { cur = null; continue; }
      listed.Add(t); cur = t; curShort = m.Groups[1].Value.Substring(m.Groups[1].Value.LastIndexOf('.', m.Groups[1].Value.Contains('<') ? m.Groups[1].Value.IndexOf('<') : m.Groups[1].Value.Length - 1) + 1).Trim();
      if (!want.ContainsKey(t)) want[t] = new();
    }
    foreach (var t in listed.ToList()) Declare(t);
    // referenced types of members of listed types
    foreach (var t in listed.ToList()) foreach (var mi in Members(t)) foreach (var rt in SigTypes(mi)) Declare(rt);
    // output
    var byFile = new Dictionary<string, StringBuilder>();
    var tops = declared.Where(t => !t.IsNested).OrderBy(t => t.FullName).ToList();
    var sb = new StringBuilder();
    sb.Append("// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): declarations generated from its public metadata.\n// Properties keep their values, methods do nothing; behaviour lives in the hand-written files beside.\n#pragma warning disable CS0067, CS0108, CS0114, CS0649\nnamespace Godot\n{\n");
    var sbc = new StringBuilder();
    foreach (var t in tops) {
      var target = t.Namespace == "Godot.Collections" ? sbc : sb;
      EmitType(target, t, "    ");
    }
    sb.Append("}\n");
    if (sbc.Length > 0) sb.Append("namespace Godot.Collections\n{\n").Append(sbc).Append("}\n");
    File.WriteAllText(Path.Combine(outDir, "Generated.cs"), sb.ToString());
    Console.WriteLine($"listed {listed.Count} declared {declared.Count} bytes {sb.Length}");
  }

  static Type FindNested(string name) {
    var i = name.LastIndexOf('.');
    if (i < 0) return null;
    var outer = asm.GetType(name.Substring(0, i)) ?? FindNested(name.Substring(0, i));
    return outer?.GetNestedType(name.Substring(i + 1), BindingFlags.Public);
  }
  static bool IsInternalNested(Type t) => t.IsNested && (t.Name is "MethodName" or "PropertyName" or "SignalName");

  static void Declare(Type t) {
    if (t == null) return;
    if (t.IsByRef || t.IsArray || t.IsPointer) { Declare(t.GetElementType()); return; }
    if (t.IsGenericType && !t.IsGenericTypeDefinition) { foreach (var a in t.GetGenericArguments()) Declare(a); Declare(t.GetGenericTypeDefinition()); return; }
    if (t.IsGenericParameter) return;
    if (t.Assembly != asm) return;
    if (IsInternalNested(t)) return;
    if (!declared.Add(t)) return;
    if (t.IsNested) Declare(t.DeclaringType);
    if (t.BaseType != null) Declare(t.BaseType);
  }

  static bool IsGodotObj(Type t) { for (var b = t; b != null; b = b.BaseType) if (b.FullName == "Godot.GodotObject") return true; return false; }

  static IEnumerable<MemberInfo> Members(Type t) {
    want.TryGetValue(t, out var w);
    foreach (var m in t.GetMembers(BF)) {
      if (w == null || !(w.Contains(m.Name) || (m is FieldInfo nf && nf.IsLiteral && nf.Name.StartsWith("Notification")) || (m is ConstructorInfo && w.Contains(t.Name.Split('`')[0])))) continue;
      if (m.GetCustomAttributes().Any(a => a.GetType().Name == "EditorBrowsableAttribute" && a.GetType().GetProperty("State").GetValue(a).ToString() == "Never")) continue;
      if (m is MethodInfo mi) {
        if (mi.IsSpecialName && !mi.Name.StartsWith("op_")) continue;
        if (mi.Name.EndsWith("Trampoline") || mi.Name.Contains("GodotClass") || mi.Name is "Dispose" or "ToString" or "Equals" or "GetHashCode" or "GetType") continue;
        if (mi.GetBaseDefinition() != mi && mi.GetBaseDefinition().DeclaringType.Assembly == asm) continue;
        if (mi.GetBaseDefinition() != mi) continue;
      }
      if (m is ConstructorInfo ci && (ci.IsStatic || ci.GetParameters().Any(p => p.ParameterType == typeof(IntPtr) ))) continue;
      if (m is Type) continue;
      if (m is FieldInfo fi && (fi.Name == "NativeName" || !fi.IsPublic)) continue;
      if (m is PropertyInfo pi && pi.Name == "Singleton") continue;
      yield return m;
    }
  }
  static IEnumerable<Type> SigTypes(MemberInfo m) {
    switch (m) {
      case MethodBase mb: if (mb is MethodInfo mi) yield return mi.ReturnType; foreach (var p in mb.GetParameters()) yield return p.ParameterType; break;
      case PropertyInfo pi: yield return pi.PropertyType; foreach (var p in pi.GetIndexParameters()) yield return p.ParameterType; break;
      case EventInfo ei: yield return ei.EventHandlerType; break;
      case FieldInfo fi: yield return fi.FieldType; break;
    }
  }
  static bool Ok(Type t) {
    if (t.IsByRef || t.IsArray || t.IsPointer) return Ok(t.GetElementType());
    if (t.IsGenericParameter) return true;
    if (t.IsGenericType && !t.IsGenericTypeDefinition) return t.GetGenericArguments().All(Ok) && Ok(t.GetGenericTypeDefinition());
    if (t.Assembly != asm) return t.Namespace == "System" || (t.Namespace ?? "").StartsWith("System.Collections") || t.Namespace == "System.Threading.Tasks";
    if (t.Namespace != null && t.Namespace.Contains("NativeInterop")) return false;
    return declared.Contains(t);
  }

  static readonly Dictionary<Type,string> kw = new() { [typeof(void)]="void",[typeof(bool)]="bool",[typeof(byte)]="byte",[typeof(sbyte)]="sbyte",[typeof(short)]="short",[typeof(ushort)]="ushort",[typeof(int)]="int",[typeof(uint)]="uint",[typeof(long)]="long",[typeof(ulong)]="ulong",[typeof(float)]="float",[typeof(double)]="double",[typeof(string)]="string",[typeof(object)]="object",[typeof(char)]="char" };
  static string TN(Type t) {
    if (t.IsByRef) return TN(t.GetElementType());
    if (t.IsArray) return TN(t.GetElementType()) + "[]";
    if (t.IsGenericParameter) return t.Name;
    if (kw.TryGetValue(t, out var k)) return k;
    if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return TN(t.GetGenericArguments()[0]) + "?";
    string name = t.Name; int bt = name.IndexOf('`'); if (bt >= 0) name = name.Substring(0, bt);
    if (t.IsGenericType) name += "<" + string.Join(", ", t.GetGenericArguments().Select(TN)) + ">";
    if (t.IsNested) return TN(t.DeclaringType).Split('<')[0] + "." + name;
    if (t.Assembly != asm) return t.Namespace + "." + name;
    if (t.Namespace == "Godot") return name;
    return t.Namespace.Substring("Godot.".Length) + "." + name;
  }
  static readonly HashSet<string> keywords = new() { "object","string","default","event","base","class","params","ref","out","in","lock","operator","checked","fixed","char","int","float","double","bool","from","to","value","interface","internal","public","new","this","is","as","namespace","delegate","enum","struct","const","static","override","virtual","abstract","readonly","sealed","switch","case","do","while","for","foreach","if","else","return","break","continue","goto","throw","try","catch","finally","true","false","null","void","typeof","sizeof","long","short","byte","uint","ulong","decimal" };
  static string PN(string n) => keywords.Contains(n) && n is not ("from" or "to" or "value") ? "@" + n : n;

  static string Lit(object v, Type t) {
    var u = Nullable.GetUnderlyingType(t);
    if (v == null) return (t.IsValueType && u == null) ? "default" : "null";
    if (t.IsEnum || (u != null && u.IsEnum)) { var et = u ?? t; var n = Enum.GetName(et, v); return n != null ? TN(et) + "." + n : "(" + TN(et) + ")(" + Convert.ToInt64(v) + ")"; }
    switch (v) {
      case bool b: return b ? "true" : "false";
      case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
      case float f: return float.IsPositiveInfinity(f) ? "float.PositiveInfinity" : f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f";
      case double d: return double.IsPositiveInfinity(d) ? "double.PositiveInfinity" : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "d";
      case long l: return l + "L";
      case ulong ul: return ul + "UL";
      case uint ui: return ui + "u";
      default: return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }
  }
  static string Params(ParameterInfo[] ps) => string.Join(", ", ps.Select(p => {
    var s = "";
    if (p.GetCustomAttributes().Any(a => a.GetType().Name == "ParamArrayAttribute")) s += "params ";
    if (p.ParameterType.IsByRef) s += p.IsOut ? "out " : (p.IsIn ? "in " : "ref ");
    s += TN(p.ParameterType) + " " + PN(p.Name);
    if (p.HasDefaultValue) s += " = " + Lit(p.DefaultValue is DBNull ? null : p.DefaultValue, p.ParameterType);
    return s;
  }));
  static string Constraints(Type[] gas) {
    var sb = new StringBuilder();
    foreach (var g in gas) {
      var cs = new List<string>();
      var a = g.GenericParameterAttributes;
      if ((a & GenericParameterAttributes.ReferenceTypeConstraint) != 0) cs.Add("class");
      if ((a & GenericParameterAttributes.NotNullableValueTypeConstraint) != 0) cs.Add("struct");
      foreach (var c in g.GetGenericParameterConstraints()) if (c != typeof(ValueType)) cs.Add(TN(c));
      if ((a & GenericParameterAttributes.DefaultConstructorConstraint) != 0 && (a & GenericParameterAttributes.NotNullableValueTypeConstraint) == 0) cs.Add("new()");
      if (cs.Count > 0) sb.Append(" where " + g.Name + " : " + string.Join(", ", cs));
    }
    return sb.ToString();
  }
  static string Snake(string s) => string.IsNullOrEmpty(s) ? s : Regex.Replace(s, @"(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", "_$1$2").ToLowerInvariant();

  static string DefaultReturn(Type r, string name, bool isStatic) {
    if (r == typeof(string)) return "\"\"";
    if (r.IsArray) return "System.Array.Empty<" + TN(r.GetElementType()) + ">()";
    if (r.Namespace == "Godot.Collections" && !r.IsGenericParameter) return "new()";
    if (!r.IsGenericParameter && IsGodotObj(r) && !r.IsAbstract && r.GetConstructor(Type.EmptyTypes) != null && r.FullName != "Godot.Node" && !typeof(Delegate).IsAssignableFrom(r))
      return isStatic ? "new " + TN(r) + "()" : "Stub<" + TN(r) + ">(\"" + name + "\")";
    return "default";
  }

  static void EmitType(StringBuilder sb, Type t, string ind) {
    string name = t.Name; int bt = name.IndexOf('`'); if (bt >= 0) name = name.Substring(0, bt);
    if (t.IsGenericTypeDefinition) name += "<" + string.Join(", ", t.GetGenericArguments().Select(a => a.Name)) + ">";
    if (t.IsEnum) {
      if (t.GetCustomAttributes().Any(a => a is FlagsAttribute)) sb.Append(ind + "[System.Flags]\n");
      var ut = Enum.GetUnderlyingType(t);
      sb.Append(ind + "public enum " + name + (ut != typeof(int) ? " : " + TN(ut) : "") + " { ");
      sb.Append(string.Join(", ", Enum.GetNames(t).Select(n => n + " = " + Convert.ChangeType(Enum.Parse(t, n), ut))));
      sb.Append(" }\n");
      return;
    }
    if (typeof(Delegate).IsAssignableFrom(t)) {
      var inv = t.GetMethod("Invoke");
      sb.Append(ind + "public delegate " + TN(inv.ReturnType) + " " + name + "(" + Params(inv.GetParameters()) + ");\n");
      return;
    }
    bool isStatic = t.IsAbstract && t.IsSealed;
    bool full = listed.Contains(t) || listed.Any(l => l.IsNested && l.DeclaringType == t && false);
    string kind = t.IsValueType ? "struct" : "class";
    string mods = isStatic ? "static partial " : t.IsAbstract ? "abstract partial " : "partial ";
    string baseS = (!t.IsValueType && t.BaseType != null && t.BaseType != typeof(object)) ? " : " + TN(t.BaseType) : "";
    if (t.BaseType == typeof(Attribute)) baseS = " : System.Attribute";
    sb.Append(ind + "public " + mods + kind + " " + name + baseS + Constraints(t.IsGenericTypeDefinition ? t.GetGenericArguments() : Type.EmptyTypes) + "\n" + ind + "{\n");
    string i2 = ind + "    ";
    // nested types (declared ones)
    foreach (var nt in t.GetNestedTypes(BindingFlags.Public).Where(declared.Contains).OrderBy(x => x.Name)) EmitType(sb, nt, i2);
    bool manual = manualTypes.Contains(t.FullName);
    var realSb = sb; if (manual) sb = new StringBuilder();
    bool gobj = IsGodotObj(t);
    var props = new Dictionary<string, Type>();
    var sigs = new List<string>(); var meths = new List<string>(); var propNames = new List<string>();
    if (full) foreach (var m in Members(t)) {
      string key = t.FullName.Replace('+','.').Replace("`1","").Replace("`2","") ; string mk = key.Substring(key.LastIndexOf('.')+1) + "." + m.Name;
      if (!SigTypes(m).All(Ok)) continue;
      if (manualMembers.Contains(t.FullName.Replace('+','.') + "." + m.Name) || manualMembers.Contains(t.FullName.Replace('+','.') + ".*")) {
        if (m is EventInfo) sigs.Add(m.Name); else if (m is PropertyInfo pp && pp.GetIndexParameters().Length == 0) propNames.Add(m.Name);
        continue;
      }
      string st;
      switch (m) {
        case ConstructorInfo ci:
          if (ci.GetParameters().Length == 0 && !t.IsValueType) { if (t.IsAbstract) continue; sb.Append(i2 + "public " + name.Split('<')[0] + "() { }\n"); continue; }
          if (ci.GetParameters().Length == 0) continue;
          sb.Append(i2 + "public " + name.Split('<')[0] + "(" + Params(ci.GetParameters()) + ") { }\n"); break;
        case PropertyInfo pi:
          if (pi.GetIndexParameters().Length > 0) continue;
          st = (pi.GetMethod?.IsStatic ?? pi.SetMethod.IsStatic) ? "static " : "";
          var setter = pi.SetMethod != null && pi.SetMethod.IsPublic ? " set;" : " internal set;";
          defaults.TryGetValue(t.Name + "." + pi.Name, out var dv);
          sb.Append(i2 + "public " + st + TN(pi.PropertyType) + " " + pi.Name + " { get;" + setter + " }" + (dv != null ? " = " + dv + ";" : (pi.PropertyType == typeof(string) ? " = \"\";" : "")) + "\n");
          props[pi.Name] = pi.PropertyType; propNames.Add(pi.Name); break;
        case EventInfo ei:
          sb.Append(i2 + "public " + (ei.AddMethod.IsStatic ? "static " : "") + "event " + TN(ei.EventHandlerType) + " " + ei.Name + ";\n"); sigs.Add(ei.Name); break;
        case FieldInfo fi:
          if (fi.IsLiteral && (!manual || fi.Name.StartsWith("Notification"))) realSb.Append(i2 + "public const " + TN(fi.FieldType) + " " + fi.Name + " = " + Lit(fi.GetRawConstantValue(), fi.FieldType) + ";\n");
          break;
      }
    }
    if (full) foreach (var mi in Members(t).OfType<MethodInfo>()) {
      if (manualMembers.Contains(t.FullName.Replace('+','.') + "." + mi.Name) || manualMembers.Contains(t.FullName.Replace('+','.') + ".*")) { if (!mi.Name.StartsWith("op_")) meths.Add(mi.Name); continue; }
      if (!SigTypes(mi).All(Ok)) continue;
      string st = mi.IsStatic ? "static " : "";
      string virt = mi.IsVirtual && !mi.IsFinal && !mi.IsStatic ? "virtual " : "";
      string acc = mi.IsPublic ? "public " : mi.IsFamily ? "protected " : null;
      if (acc == null) continue;
      string gen = mi.IsGenericMethodDefinition ? "<" + string.Join(", ", mi.GetGenericArguments().Select(a => a.Name)) + ">" : "";
      var ps = mi.GetParameters();
      string head;
      if (mi.Name.StartsWith("op_")) {
        string op = mi.Name switch { "op_Implicit" => "implicit", "op_Explicit" => "explicit", _ => null };
        if (op != null) continue; // conversions are hand-written
        continue; // operators on generated types: enums have none; skip
      }
      head = i2 + acc + st + virt + TN(mi.ReturnType) + " " + mi.Name + gen + "(" + Params(ps) + ")" + Constraints(mi.IsGenericMethodDefinition ? mi.GetGenericArguments() : Type.EmptyTypes);
      string body = null;
      // accessor-style methods forward to the property
      string pn = null;
      if (mi.Name.StartsWith("Get") && ps.Length == 0) pn = mi.Name.Substring(3);
      else if (mi.Name.StartsWith("Is") && ps.Length == 0 && mi.ReturnType == typeof(bool)) pn = mi.Name.Substring(2);
      else if (mi.Name.StartsWith("Set") && ps.Length == 1 && mi.ReturnType == typeof(void)) pn = mi.Name.Substring(3);
      if (pn != null) {
        var pi = FindProp(t, pn) ?? (mi.Name.StartsWith("Is") ? FindProp(t, mi.Name) : null);
        if (pi != null && pi.GetIndexParameters().Length == 0 && SigTypes(pi).All(Ok) && pi.DeclaringType != null && listed.Contains(pi.DeclaringType) && !manualMembers.Contains(pi.DeclaringType.FullName.Replace('+','.') + "." + pi.Name) ) {
          if (mi.Name.StartsWith("Set") && ps[0].ParameterType == pi.PropertyType && pi.SetMethod != null) body = " => " + pi.Name + " = " + PN(ps[0].Name) + ";";
          else if (!mi.Name.StartsWith("Set") && mi.ReturnType == pi.PropertyType) body = " => " + pi.Name + ";";
        }
      }
      if (body == null) {
        if (mi.ReturnType == typeof(void)) body = " { }";
        else {
          string outs = string.Concat(ps.Where(p => p.IsOut).Select(p => PN(p.Name) + " = default; "));
          body = outs == "" ? " => " + DefaultReturn(mi.ReturnType, mi.Name, mi.IsStatic) + ";" : " { " + outs + "return " + DefaultReturn(mi.ReturnType, mi.Name, mi.IsStatic) + "; }";
        }
      }
      sb.Append(head + body + "\n");
      meths.Add(mi.Name);
    }
    sb = realSb;
    if (gobj) {
      // nested name classes as Godot's generator has them
      string b = t.FullName == "Godot.GodotObject" ? "" : " : " + TN(t.BaseType) + ".";
      string nw = t.FullName == "Godot.GodotObject" ? "" : "new ";
      void Names(string cls, IEnumerable<string> ns, Func<string,string> val) {
        var l = ns.Distinct().ToList();
        sb.Append(i2 + "public " + nw + "class " + cls + (b == "" ? "" : b + cls) + (l.Count == 0 ? " { }\n" : " { public static readonly StringName " + string.Join(", ", l.Select(n => n + " = \"" + val(n) + "\"")) + "; }\n"));
      }
      if (!manualMembers.Contains(t.FullName + ".SignalName")) Names("SignalName", sigs, Snake);
      if (!manualMembers.Contains(t.FullName + ".MethodName")) Names("MethodName", meths.Where(n => !n.StartsWith("op_")), n => n.StartsWith("_") ? "_" + Snake(n.Substring(1)) : Snake(n));
      if (!manualMembers.Contains(t.FullName + ".PropertyName")) Names("PropertyName", propNames, Snake);
    }
    sb.Append(ind + "}\n");
  }
  static PropertyInfo FindProp(Type t, string n) { for (var b = t; b != null && b.Assembly == asm; b = b.BaseType) { var p = b.GetProperty(n, BF); if (p != null) return p; } return null; }
}
