/*
 * Checks the bootstrap's assembly resolver: a resources request and an unknown locale get null,
 * while Locale_en_us yields the assembly holding LocaleControl.
 */
using System;
using System.Reflection;
using Bootstrap;
using Xunit;

namespace Bootstrap.Tests
{
    public class BootstrapPluginTests
    {
        [Fact]
        public void ResolvesOnlyAssembliesEmbeddedInTheResources()
        {
            Assert.Null(BootstrapPlugin.PluginResolveHandler(null, new ResolveEventArgs("bootstrap.resources, Culture=de")));
            Assert.Null(BootstrapPlugin.PluginResolveHandler(null, new ResolveEventArgs("Locale_xx_xx")));

            Assembly plugin = BootstrapPlugin.PluginResolveHandler(null, new ResolveEventArgs("Locale_en_us"));
            // The requested name uses underscores, yet the module's file name has a hyphen:
            // Locale_en-us.dll.
            Assert.Equal("Locale_en-us.dll", plugin.ManifestModule.ScopeName);
            Assert.NotNull(plugin.GetType("Locale_en_us.LocaleControl"));
        }
    }
}
