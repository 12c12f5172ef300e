using System.Reflection;

internal static class ContractTypes
{
    public static void Write(string destination)
    {
        Directory.CreateDirectory(destination);
        var roots = typeof(DORVIDEX.Live.Contracts.LiveSnapshot).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsGenericTypeDefinition && !typeof(System.Text.Json.Serialization.JsonConverter).IsAssignableFrom(t) && t != typeof(DORVIDEX.Live.Contracts.HudProtocol))
            .OrderBy(t => t.Name).ToArray();
        var ts = new System.Text.StringBuilder("// Generated from DORVIDEX.Live.Contracts by dorvidex-hud types. Do not edit.\n");
        var js = new Dictionary<string, object?>();
        var nullability = new System.Reflection.NullabilityInfoContext();
        foreach (var t in roots)
        {
            if (t.IsEnum)
            {
                var values = Enum.GetNames(t).Select(System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName).ToArray();
                ts.AppendLine($"export type {t.Name} = {string.Join(" | ", values.Select(n => System.Text.Json.JsonSerializer.Serialize(n)))};");
                js[t.Name] = values;
                continue;
            }

            var props = t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(p => p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null && p.GetIndexParameters().Length == 0).ToArray();
            ts.AppendLine($"export interface {t.Name} {{");
            var shape = new Dictionary<string, object?>();
            foreach (var p in props)
            {
                var name = p.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>()?.Name ?? System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(p.Name);
                var tsType = TypeScriptType(p.PropertyType);
                if (!p.PropertyType.IsValueType && nullability.Create(p).ReadState == System.Reflection.NullabilityState.Nullable) tsType += " | null";
                ts.AppendLine($"  {name}: {tsType};");
                shape[name] = SchemaShape(p.PropertyType);
            }
            ts.AppendLine("}");
            js[t.Name] = shape;
        }
        File.WriteAllText(Path.Combine(destination, "contracts.d.ts"), ts.ToString());
        File.WriteAllText(Path.Combine(destination, "contracts.js"), "// Generated from DORVIDEX.Live.Contracts.\nconst schema = " + System.Text.Json.JsonSerializer.Serialize(js) +
            ";\nexport function normalize(type, value) {\r\n" +
            "  if (value == null) return value;\r\n" +
            "  if (Array.isArray(type)) return Array.isArray(value) ? value.map(v => normalize(type[0], v)) : value;\r\n" +
            "  const shape = schema[type];\r\n" +
            "  if (!shape) return value;\r\n" +
            "  if (Array.isArray(shape)) return shape.includes(value) ? value : shape.includes('unknown') ? 'unknown' : value;\r\n" +
            "  const result = { ...value };\r\n" +
            "  for (const [key, child] of Object.entries(shape)) if (key in result) result[key] = normalize(child, result[key]);\r\n" +
            "  return result;\r\n" +
            "}");
    }
    internal static string TypeScriptType(Type t)
    {
        var nullable = Nullable.GetUnderlyingType(t); if (nullable is not null) return TypeScriptType(nullable) + " | null";
        if (t == typeof(string) || t == typeof(Guid) || t == typeof(DateTimeOffset) || t == typeof(DateTime)) return "string";
        if (t == typeof(bool)) return "boolean"; if (t == typeof(System.Text.Json.JsonElement)) return "unknown";
        if (t.IsPrimitive || t == typeof(decimal)) return "number";
        if (t.IsArray) return "Array<" + TypeScriptType(t.GetElementType()!) + ">";
        if (t.IsGenericType)
        {
            var args = t.GetGenericArguments();
            if (args.Length == 2) return "Record<string, " + TypeScriptType(args[1]) + ">";
            if (args.Length == 1) return "Array<" + TypeScriptType(args[0]) + ">";
        }
        return t.Name;
    }
    internal static object SchemaShape(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        if (t.IsArray) return new object[] { SchemaShape(t.GetElementType()!) };
        if (t.IsGenericType && t.GetGenericArguments().Length == 1) return new object[] { SchemaShape(t.GetGenericArguments()[0]) };
        return t.Assembly == typeof(DORVIDEX.Live.Contracts.LiveSnapshot).Assembly ? t.Name : "";
    }
}
