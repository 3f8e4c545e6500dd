// Test helper: a host session on a fresh game folder that keeps every printed line.
using System.Reflection;
using Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Wave5Mod.Tests;

internal sealed class HostRun : IDisposable
{
    public readonly string GameDir = Path.Combine(Path.GetTempPath(), "w5t-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Lines = new();
    private HostSession _session;

    // settings: lines for the [WaveExpansion] category written before the mod loads.
    public HostRun(string settings = null)
    {
        Directory.CreateDirectory(Path.Combine(GameDir, "UserData"));
        if (settings != null) File.WriteAllText(PrefsPath, "[WaveExpansion]\n" + settings + "\n");
        _session = new HostSession(GameDir, Lines.Add);
    }

    public string PrefsPath => Path.Combine(GameDir, "UserData", "MelonPreferences.cfg");
    public string Output => string.Join("\n", Lines);
    public object Mod => _session.Loader.Mod;

    // Runs the commands (one a line) and returns what they printed.
    public string Run(string commands)
    {
        int from = Lines.Count;
        foreach (string c in commands.Split('\n')) _session.Execute(c);
        return string.Join("\n", Lines.Skip(from));
    }

    // Quits (settings saved as at shutdown), lets the test edit the settings file, and starts the
    // host again on the same folder.
    public void Restart(Func<string, string> edit = null)
    {
        _session.Dispose();
        if (edit != null) File.WriteAllText(PrefsPath, edit(File.ReadAllText(PrefsPath)));
        Lines.Clear();
        _session = new HostSession(GameDir, Lines.Add);
    }

    // Calls a member of the mod (or of a type beside it) that the test has no other way to reach.
    public static object Call(object target, string name, params object[] args)
    {
        Type t = target as Type ?? target.GetType();
        MethodInfo m = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(target is Type ? null : target, args);
    }

    // Reads or writes a private field of the mod (a settings entry's value for an entry field).
    public T Get<T>(string field) => (T)Field(field).GetValue(Mod);
    public void Set(string field, object value) => Field(field).SetValue(Mod, value);
    private FieldInfo Field(string name) => Mod.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

    public static Type ModType(string name) => typeof(global::Wave5Mod.Wave5Mod).Assembly.GetTypes().First(t => t.Name == name);

    public void Dispose()
    {
        _session.Dispose();
        try { Directory.Delete(GameDir, true); } catch (IOException) { }
    }
}
