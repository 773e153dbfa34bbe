/*
 * Runs CommandLine over a valid and an invalid line, checking that each value attaches to the
 * switch before it and that unadded switches still parse.
 */
using Bootstrap;
using Xunit;

namespace Bootstrap.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ParsesSwitchesValuesAndStrayTokens()
        {
            CommandLine line = new CommandLine();
            line.AddParameter("-i", "", "", "Installs the application at a specified path.");
            line.AddParameter("-g", "", "", "Starts the installer in GUI mode.");
            line.AddParameter("-x", "", "", "Uninstalls the application.");

            // /eeci was never added but Validate records it, so ABC becomes its value; -g gets
            // none because a switch follows it.
            Assert.True(line.Validate(new[] { "-i", @"D:\Apps", "-g", "/eeci", "ABC" }));
            Assert.True(line.IsValid);
            Assert.True(line.GetParameter("-i").IsSpecified);
            Assert.Equal(@"D:\Apps", line.GetParameter("-i").Value);
            Assert.True(line.GetParameter("-g").IsSpecified);
            Assert.True(string.IsNullOrEmpty(line.GetParameter("-g").Value));
            Assert.Equal("ABC", line.GetParameter("/eeci").Value);
            Assert.False(line.GetParameter("-x")?.IsSpecified == true);
            Assert.False(line.GetParameter("/staging")?.IsSpecified == true);
            Assert.Contains("Uninstalls the application.", line.FormatGuide());

            CommandLine stray = new CommandLine();
            stray.AddParameter("-a", "", "", "Audits installation details for supported products.");
            // SM is taken as -a's value, which clears the pending switch, so extra has nothing to
            // attach to and fails the line.
            Assert.False(stray.Validate(new[] { "-a", "SM", "extra" }));
            Assert.False(stray.IsValid);
        }
    }
}
