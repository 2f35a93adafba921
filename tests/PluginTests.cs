/*
 * The tests start the plug-in once through Host with Brazilian Portuguese loaded and every console
 * line captured in one writer. They then drive it frame by frame and check the printed text. Run
 * empties the writer before each batch, so each assertion sees only its own frames. All tests
 * share the one host, so state left by one carries into the next. ByName therefore fixes their
 * order, and tests put language and Enabled back before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>Runs the tests in the order of their names, since they share one started plug-in.</summary>
    public sealed class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Ordinal order puts Job4a before Job4b, but a Job10 would sort before Job2.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    [TestCaseOrderer("Tests.ByName", "Tests")]
    public sealed class PluginTests
    {
        private static readonly StringWriter output = new();
        private static readonly Host host;
        private static readonly string startOutput;

        static PluginTests()
        {
            // Output is redirected before the Host exists so the start-up log is caught; it is
            // copied to startOutput because Run clears the writer.
            Console.SetOut(output);
            host = new Host(Path.Combine(AppContext.BaseDirectory, "lang"), "Portuguese_Brazilian");
            startOutput = output.ToString();
        }

        private static string Run(params string[] frames)
        {
            output.GetStringBuilder().Clear();
            foreach (string frame in frames)
                host.Frame(frame);
            return output.ToString();
        }

        /// <summary>
        /// The first frame holds both keys, so GetKeyDown(T) is true there; the empty frame
        /// releases them so the next Toggle presses T anew.
        /// </summary>
        private static string Toggle() => Run("keys LeftShift T", "keys");

        private static bool Enabled
        {
            // Once an entry is bound under this section and key, Bind returns that same entry and
            // ignores the default given here.
            set => host.Plugin.Config.Bind("Geral", "Enabled", true, "").Value = value;
        }

        [Fact]
        public void Job1_StartBindsSettingsAndLogsCountAndShortcut()
        {
            Assert.Contains("4 correções carregadas. Alternância: LeftShift + T", startOutput);
            Assert.DoesNotContain("ausente", startOutput);
            Assert.True(host.Plugin.Config.Bind("Geral", "Enabled", false, "").Value);
        }

        [Fact]
        public void Job2_LanguageLoadedBeforeStartIsCorrectedWithLineBreak()
        {
            // The "\n" is a line break inside the text itself, while Environment.NewLine ends the
            // printed console line.
            Assert.Contains("menu_start = Iniciar\njogo" + Environment.NewLine, Run("show menu_start"));
        }

        [Fact]
        public void Job3_OnlyBrazilianLoadsAreCorrectedWhileEnabled()
        {
            string english = Run("language English", "show menu_settings", "show item_sword");
            Assert.Contains("menu_settings = Settings", english);
            Assert.Contains("item_sword = [item_sword]", english);

            string corrected = Run("language Portuguese_Brazilian", "show menu_settings", "show item_sword");
            Assert.Contains("menu_settings = Configurações", corrected);
            Assert.Contains("item_sword = Espada de bronze", corrected);

            Enabled = false;
            string original = Run("language Portuguese_Brazilian", "show menu_settings", "show item_sword");
            Enabled = true;
            Assert.Contains("menu_settings = Configuracoes", original);
            Assert.Contains("item_sword = [item_sword]", original);
            // Reloading with Enabled back on leaves corrected texts for the later tests.
            Run("language Portuguese_Brazilian");
        }

        [Fact]
        public void Job4a_ShortcutRestoresAndReappliesOnce()
        {
            Run("show menu_settings", "show item_sword");
            // AddWord inserts a key outside any file load; the test expects it to survive the
            // shortcut turning corrections off.
            typeof(Localization).GetMethod("AddWord", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(host.Localization, new object[] { "menu_quit", "Sair agora" });

            // T is held in two frames but is down only in the first, so exactly one
            // OnLanguageChange is expected.
            string off = Run("keys LeftShift T", "keys LeftShift T", "show menu_settings", "show item_sword", "show menu_quit");
            Assert.Single(off.Split("OnLanguageChange").Skip(1));
            Assert.Contains("ReLocalizeAll", off);
            Assert.Contains("[GUI] Tradução PT-BR: DESLIGADA", off);
            Assert.Contains("menu_settings = Configuracoes", off);
            Assert.Contains("item_sword = [item_sword]", off);
            Assert.Contains("menu_quit = Sair agora", off);

            string on = Toggle() + Run("show menu_settings");
            Assert.Contains("[GUI] Tradução PT-BR: LIGADA", on);
            Assert.Contains("menu_settings = Configurações", on);
        }

        [Fact]
        public void Job4b_ShortcutOutsideBrazilianOrFailingKeepsState()
        {
            Run("language English");
            Assert.Contains("Escolha Português do Brasil", Toggle());
            Run("language Portuguese_Brazilian");

            Action fail = () => throw new InvalidOperationException();
            // The throwing handler makes the toggle fail; the message must appear and the
            // corrected texts must stay.
            Localization.OnLanguageChange += fail;
            string failed = Toggle() + Run("show menu_settings");
            Localization.OnLanguageChange -= fail;
            Assert.Contains("Falha ao alternar a tradução", failed);
            Assert.Contains("menu_settings = Configurações", failed);
            // Because the failed toggle kept corrections on, the next toggle must report them off.
            Assert.Contains("DESLIGADA", Toggle());
        }

        [Fact]
        public void Job5_StatusLineLastsThreeSeconds()
        {
            Toggle();
            // Time moves only through wait, so 2.9 s after the toggle the line still shows and at
            // 3.1 s it is gone.
            Assert.Contains("[GUI]", Run("wait 2.9"));
            Assert.DoesNotContain("[GUI]", Run("wait 0.2"));
        }
    }
}
