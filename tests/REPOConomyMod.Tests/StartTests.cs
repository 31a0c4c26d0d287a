/*
 * Checks what the plugin leaves behind once the game has started: the config file it wrote, a
 * Harmony patch method applied from every class marked as a patch class in the plugin assembly,
 * and the three manager objects present in the scene.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using REPOConomyMod.Config;
using UnityEngine;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void StartWritesConfigAppliesEveryPatchClassAndCreatesManagers()
        {
            string cfg = File.ReadAllText(Path.Combine(Root, "config", REPOConomyPlugin.PluginGuid + ".cfg"));
            Assert.Contains("[Economy]", cfg);
            Assert.Contains("EconomyStartLevel = 2", cfg);
            Assert.Contains("Enable " + REPOConomyPlugin.EconomyType.Stable, cfg);
            // No "Enable Shop" entry may be written for the NotAssigned shop type.
            Assert.DoesNotContain("Enable Shop " + ShopEconomyType.NotAssigned, cfg);

            // Gathers the declaring types of every prefix, postfix, transpiler and finalizer now
            // registered with Harmony, from any Harmony instance.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var patchClasses = typeof(REPOConomyPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            // Comparing lists of names makes a failure show which patch classes went unapplied.
            Assert.Empty(patchClasses.Where(t => !applied.Contains(t)).Select(t => t.FullName));

            Assert.NotNull(Object.FindObjectOfType<EconomyController>());
            Assert.NotNull(Object.FindObjectOfType<REPOConomyNetworkHandler>());
            Assert.NotNull(Object.FindObjectOfType<REPOSettingsManager>());
        }
    }
}
