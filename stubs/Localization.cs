// Stand-in for the game's own Localization class: it loads each language's texts from a
// tab-separated file (key, tab, text) named after the language, in the folder the host names.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    public static Action OnLanguageChange;

    private readonly string folder;
    private string m_language = "";
    private readonly Dictionary<string, string> m_translations = new();
    private readonly TextCache m_cache = new();

    public Localization(string folder)
    {
        this.folder = folder;
        m_instance = this;
    }

    public static Localization instance => m_instance;

    public string GetSelectedLanguage() => m_language;

    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        foreach (string line in File.ReadAllLines(Path.Combine(folder, language + ".tsv")))
        {
            int split = line.IndexOf('\t');
            if (split > 0)
                AddWord(line.Substring(0, split), line.Substring(split + 1));
        }
    }

    private void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Gives the text for key, taken from the cache once it has been looked up.</summary>
    public string Localize(string key)
    {
        if (!m_cache.TryGetValue(key, out string text))
            m_cache[key] = text = m_translations.TryGetValue(key, out string found) ? found : "[" + key + "]";
        return text;
    }

    public void ReLocalizeAll(Transform root) => Console.WriteLine("ReLocalizeAll");

    private sealed class TextCache : Dictionary<string, string>
    {
        public void EvictAll() => Clear();
    }
}
