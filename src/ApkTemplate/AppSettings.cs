/*
 * Reads build-time settings by reflection from the type "ApkTemplate.SettingsGenerated" in
 * appAssembly, so appAssembly must be set before any lookup can succeed. GeneratedType caches a
 * found type, but a null result is looked up again on the next read. The GetValue overloads read
 * static fields of that type by name and convert them with Convert.ChangeType.
 * ToSymbolicatedString calls a static method of the same type, and falls back to
 * Exception.ToString when that is not possible.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using CSharpShellMauiAppPlugin;

namespace ApkTemplate;

internal static class AppSettings
{
    internal static Assembly? appAssembly;

    static System.Type? generatedType;
    public static Type? GeneratedType
    {
        get
        {
            generatedType ??= appAssembly?.GetType("ApkTemplate.SettingsGenerated", false);
            return generatedType;
        }
    }
    [return: NotNull]
    public static string? ToNamespaceConventions(this string? input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (input == "") throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));

        // Leading digits are stripped one at a time, so "3d view" becomes "d view", then "D view",
        // and finally "D_view".
        while (input.Length > 0 && int.TryParse(input[0].ToString(), out int _))
            input = input.Substring(1);
        if (input == "") throw new ArgumentException($"{nameof(input)} cannot be only digits", nameof(input));

        var s = input.First().ToString().ToUpper() + input.Substring(1);
        return s.Trim().Replace(" ", "_");
    }

    static MethodInfo? toSymbolicatedString;
    public static string? ToSymbolicatedString(this Exception ex)
    {
        try
        {
            if (toSymbolicatedString is not null)
                return toSymbolicatedString.Invoke(null, new object[] { ex }) as string;

            // If GeneratedType is null, this call throws, and the catch returns ex.ToString().
            toSymbolicatedString = GeneratedType.GetMethod("ToSymbolicatedString", BindingFlags.Static | BindingFlags.Public);

            if (toSymbolicatedString is not null)
            {
                // The "CrashSharpener" assets assembly is loaded just before the first invoke;
                // later calls take the cached path above.
                MainApplication.Instance.TryLoadAssemblyFromAssets("CrashSharpener");
                return toSymbolicatedString.Invoke(null, new object[] { ex }) as string;
            }
            else
                return ex.ToString();
        }
        catch { return ex.ToString(); }
    }

    public static T? GetValue<T>(string name)
    {
        if (GeneratedType is null) return default(T);
        var f = GeneratedType.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        object? value = f.GetValue(null);
        return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
    }

    public static T GetValue<T>(string name, T defValue)
    {
        // With no generated type, a T whose default equals 0 gets defValue; any other T gets its
        // default. So int returns defValue, while bool returns false.
        if (GeneratedType is null) return default(T) == null || !default(T)!.Equals(0) ? default(T)! : defValue;
        var f = GeneratedType.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        object? value = f.GetValue(null);
        // A stored 0 counts as unset: an int field holding 0 returns defValue.
        return value == null || value.Equals(0) ? defValue : (T)Convert.ChangeType(value, typeof(T));
    }
}
