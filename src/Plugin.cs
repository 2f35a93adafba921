/*
 * Applies a table of text corrections from an embedded tab-separated resource to the game's
 * Localization object, using reflection to reach its private members. A Harmony postfix on
 * SetupLanguage calls OnLanguageLoaded, which records the game's own value for every corrected key
 * and then writes the corrections with AddWord if Enabled is set. Restore later uses those
 * recorded values, so the record must be taken before Apply runs. In Update, the shortcut flips
 * Enabled, applies or restores, clears the text cache and re-localizes the canvases. A status line
 * is then shown for three seconds by OnGUI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TraducaoPTBR
{
    [BepInPlugin("renritix.traducaoptbr", "TraducaoPTBR", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ConfigEntry<bool> Enabled;
        private ConfigEntry<KeyboardShortcut> toggleShortcut;
        private static Dictionary<string, string> corrections;
        /// <summary>
        /// Holds the game's value for each corrected key, captured before any correction is
        /// written, so Restore can put it back.
        /// </summary>
        private static readonly Dictionary<string, string> originals = new();
        /// <summary>
        /// Holds corrected keys that the game's dictionary lacked at load time; Restore removes
        /// these keys instead of replacing them.
        /// </summary>
        private static readonly HashSet<string> absentOriginals = new();
        private static MethodInfo addWord;
        private static FieldInfo translationsField;
        private static FieldInfo cacheField;
        private static FieldInfo localizationInstanceField;

        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("Geral", "Enabled", true,
                "Aplica as correções da tradução PT-BR (só age com o jogo em Português do Brasil).");
            toggleShortcut = Config.Bind("Geral", "Tecla para alternar", new KeyboardShortcut(KeyCode.T, KeyCode.LeftShift),
                "Liga ou desliga a tradução imediatamente durante o jogo. Padrão: Shift + T. Pode ser alterada no arquivo de configuração.");
            corrections = LoadCorrections();
            addWord = AccessTools.Method(typeof(Localization), "AddWord");
            translationsField = AccessTools.Field(typeof(Localization), "m_translations");
            cacheField = AccessTools.Field(typeof(Localization), "m_cache");
            localizationInstanceField = AccessTools.Field(typeof(Localization), "m_instance");
            // Without AddWord or m_translations, the method returns before patching, so no
            // language load ever reaches OnLanguageLoaded. Update checks the same fields and only
            // shows a message.
            if (addWord == null || translationsField == null) {
                Logger.LogError("Campos de tradução do jogo não encontrados; tradução não será aplicada.");
                return;
            }
            new Harmony("renritix.traducaoptbr").PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo(corrections.Count + " correções carregadas. Alternância: " + toggleShortcut.Value);
            // The patch only catches later SetupLanguage calls, so a language already loaded
            // before the plugin started is handled here. m_instance may still be null at this
            // point.
            Localization loadedLocalization = localizationInstanceField == null ? null : localizationInstanceField.GetValue(null) as Localization;
            if (loadedLocalization != null && loadedLocalization.GetSelectedLanguage() == "Portuguese_Brazilian") {
                OnLanguageLoaded(loadedLocalization, "Portuguese_Brazilian");
            }
        }

        private void Update()
        {
            // IsDown is true only on the frame the shortcut is pressed, so holding the keys
            // toggles once.
            if (toggleShortcut == null || !toggleShortcut.Value.IsDown())
                return;
            Localization localization = Localization.instance;
            if (localization == null || localization.GetSelectedLanguage() != "Portuguese_Brazilian")
            {
                ShowStatus("Escolha Português do Brasil para alternar a tradução.");
                return;
            }
            if (translationsField == null || addWord == null)
            {
                ShowStatus("Não foi possível alternar a tradução.");
                return;
            }

            // The flag is flipped before the work. If anything throws, the catch sets it back and
            // runs the opposite operation, so text and flag match the earlier state.
            bool wasEnabled = Enabled.Value;
            Enabled.Value = !wasEnabled;
            try
            {
                if (Enabled.Value)
                    Apply(localization);
                else
                    Restore(localization);

                // Apply already evicts the cache, but Restore does not, so this call is what makes
                // restored texts show up.
                ClearCache(localization);
                RefreshVisibleText(localization);
                ShowStatus("Tradução PT-BR: " + (Enabled.Value ? "LIGADA" : "DESLIGADA"));
                Logger.LogInfo("Tradução PT-BR " + (Enabled.Value ? "ligada" : "desligada") + " sem reiniciar.");
            }
            catch (Exception exception)
            {
                Enabled.Value = wasEnabled;
                Logger.LogError("Falha ao alternar tradução: " + exception);
                try
                {
                    if (wasEnabled)
                        Apply(localization);
                    else
                        Restore(localization);
                    ClearCache(localization);
                    RefreshVisibleText(localization);
                }
                catch (Exception restoreException)
                {
                    Logger.LogError("Falha ao restaurar idioma: " + restoreException);
                }
                ShowStatus("Falha ao alternar a tradução; veja o log.");
            }
        }

        /// <summary>
        /// Raises the game's language-change event, then calls ReLocalizeAll on every active Canvas
        /// that Unity finds. Text that was already drawn is refreshed without a language reload.
        /// </summary>
        private static void RefreshVisibleText(Localization localization)
        {
            Localization.OnLanguageChange?.Invoke();

            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            for (int i = 0; i < canvases.Length; ++i)
            {
                if (canvases[i] != null)
                    localization.ReLocalizeAll(canvases[i].transform);
            }
        }

        private void ShowStatus(string message)
        {
            statusText = message;
            // Uses unscaled time so the message lasts three real seconds even when the game's time
            // scale is zero.
            statusUntil = Time.unscaledTime + 3f;
        }

        private float statusUntil;
        private string statusText;

        private void OnGUI()
        {
            if (statusText == null || Time.unscaledTime >= statusUntil)
                return;

            GUI.Box(new Rect(20f, 20f, 460f, 42f), statusText);
        }

        /// <summary>
        /// Reads UTF-8 lines of the form key, tab, text. Empty lines, lines starting with '#',
        /// lines with no tab and lines with an empty key are skipped. Only the first tab splits the
        /// line, and a later duplicate key overwrites an earlier one. For example,
        /// "menu_start\tIniciar⏎jogo" maps "menu_start" to "Iniciar" followed by a newline and
        /// "jogo". A missing resource gives an empty table, so nothing is changed.
        /// </summary>
        private Dictionary<string, string> LoadCorrections()
        {
            var result = new Dictionary<string, string>();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("correcoes.tsv")) {
              if (stream == null) {
                Logger.LogError("Recurso correcoes.tsv ausente na DLL.");
                return result;
              }
              using var reader = new StreamReader(stream, Encoding.UTF8);
              string line;
              while ((line = reader.ReadLine()) != null) {
                if (line.Length == 0 || line[0] == '#')
                  continue;
                int split = line.IndexOf('\t');
                if (split <= 0)
                  continue;
                string key = line.Substring(0, split);
                string translation = line.Substring(split + 1).Replace('⏎', '\n');
                result[key] = translation;
              }
            }
            return result;
        }

        private static Dictionary<string, string> GetTranslations(Localization localization)
        {
            var translations = translationsField.GetValue(localization) as Dictionary<string, string>;
            // Throws instead of returning null so the toggle's catch block logs the failure and
            // rolls back.
            if (translations == null)
                throw new InvalidOperationException("Dicionário de traduções indisponível.");
            return translations;
        }

        internal static void OnLanguageLoaded(Localization localization, string language)
        {
            if (language != "Portuguese_Brazilian" || translationsField == null || corrections == null)
                return;

            Dictionary<string, string> translations = GetTranslations(localization);
            // Both records are rebuilt on each Brazilian Portuguese load, so entries from an
            // earlier load do not carry over.
            originals.Clear();
            absentOriginals.Clear();
            foreach (KeyValuePair<string, string> pair in corrections)
            {
                if (translations.TryGetValue(pair.Key, out string value))
                    originals[pair.Key] = value;
                else
                    absentOriginals.Add(pair.Key);
            }

            if (Enabled != null && Enabled.Value)
                Apply(localization);
        }

        private static void Apply(Localization localization)
        {
            // Each correction goes through the game's own AddWord. A key already present is
            // overwritten and a missing one is added.
            foreach (KeyValuePair<string, string> pair in corrections)
                addWord.Invoke(localization, new object[] { pair.Key, pair.Value });

            // Cached lookups may still hold old strings, so the cache is emptied after every
            // write.
            ClearCache(localization);
            if (Instance != null)
                Instance.Logger.LogInfo(corrections.Count + " textos PT-BR corrigidos.");
        }

        private static void Restore(Localization localization)
        {
            Dictionary<string, string> translations = GetTranslations(localization);
            // A key is reverted only while it still holds exactly the corrected text, so any value
            // changed since Apply is left alone. A key found in neither record is not touched.
            foreach (KeyValuePair<string, string> pair in corrections)
            {
                if (!translations.TryGetValue(pair.Key, out string current) || current != pair.Value)
                    continue;

                if (originals.TryGetValue(pair.Key, out string original))
                    translations[pair.Key] = original;
                else if (absentOriginals.Contains(pair.Key))
                    translations.Remove(pair.Key);
            }
        }

        /// <summary>
        /// Finds the cache's EvictAll method by name on the runtime type. If the field, the cache
        /// or the method is missing, nothing happens.
        /// </summary>
        private static void ClearCache(Localization localization)
        {
            if (cacheField != null) {
                object cache = cacheField.GetValue(localization);
                if (cache != null) {
                    var evict = AccessTools.Method(cache.GetType(), "EvictAll");
                    if (evict != null)
                        evict.Invoke(cache, null);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    static class SetupLanguagePatch
    {
        /// <summary>
        /// Runs after SetupLanguage finishes, so the language's dictionary is filled in before it
        /// is read. __0 is the method's first argument, the language name.
        /// </summary>
        static void Postfix(Localization __instance, string __0)
        {
            Plugin.OnLanguageLoaded(__instance, __0);
        }
    }
}
