/*
 * Checks that settings round-trip through MainForm: the form parses the settings file, shows the
 * region and port, and writes the file back as it starts.
 */
using System.IO;
using Xunit;

namespace MatchSnap.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void WhatTheFormSavesIsWhatTheNextFormLoads()
        {
            const string saved = "10,20,30,40,9123\nmode=picture\nbg=#112233\nfg=#445566\n";
            using (var app = new App(saved))
            {
                Assert.Equal("Region 30×40 on Screen 1", app.RegionText);
                Assert.Contains("Port: 9123", app.Status);
                // The form saves as it starts; what it wrote is what it was given.
                Assert.Equal(saved, File.ReadAllText(Ui.SettingsFile));
            }
        }

        [Fact]
        public void AFirstLineThatDoesNotParseLeavesTheDefaults()
        {
            // A third field that is not a number rejects the whole file, so the mode and bg lines
            // are dropped too and all the defaults are written back.
            using (var app = new App("10,20,x,40,9123\nmode=picture\nbg=#112233\n"))
            {
                Assert.Equal("No region selected", app.RegionText);
                Assert.Equal("0,0,0,0,8765\nmode=text\nbg=#000000\nfg=#FFFFFF\n", File.ReadAllText(Ui.SettingsFile));
            }
        }
    }
}
