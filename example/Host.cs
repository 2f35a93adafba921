// The start: does the host's part for the plug-in over the stand-ins in stubs/. The game's
// Localization and a Canvas are created, the plug-in is loaded as the mod loader does, and each
// line of standard input is one frame that ends with the plug-in's Update, then OnGUI.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public sealed class Host
{
    public readonly Localization Localization;
    public readonly BaseUnityPlugin Plugin;

    /// <summary>Loads language, if given, before the plug-in starts.</summary>
    public Host(string folder, string language)
    {
        Localization = new Localization(folder);
        new Canvas();
        Localization.OnLanguageChange += () => Console.WriteLine("OnLanguageChange");
        if (language != null)
            Localization.SetupLanguage(language);
        Type type = Assembly.Load("TraducaoPTBR").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        Plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
        Call("Awake");
    }

    /// <summary>Runs one frame: "language NAME", "keys K1 K2 ...", "wait SECONDS" or "show KEY".</summary>
    public void Frame(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string command = words.FirstOrDefault();
        Input.SetKeys(command == "keys" ? words.Skip(1).Select(Enum.Parse<KeyCode>) : Enumerable.Empty<KeyCode>());
        if (command == "language")
            Localization.SetupLanguage(words[1]);
        else if (command == "wait")
            Time.unscaledTime += float.Parse(words[1], CultureInfo.InvariantCulture);
        else if (command == "show")
            Console.WriteLine(words[1] + " = " + Localization.Localize(words[1]));
        Call("Update");
        Call("OnGUI");
    }

    private void Call(string method) =>
        Plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);

    public static void Main(string[] args)
    {
        var host = new Host(args[0], args.Length > 1 ? args[1] : null);
        string line;
        while ((line = Console.ReadLine()) != null)
            host.Frame(line);
    }
}
