/*
 * Tests the design assessment add-in through the shell. Each test gets a fresh temporary install
 * root, a DesignAssessment system named DA and a Static Structural system. They check three
 * things. First, the Setup cell's Assessment Type menu lists only the entries valid on the current
 * OS. Second, choosing a type journals SetDesignAssessmentFile and updates SolverTarget and
 * UserAttributeFile. Third, user-chosen files come from the queued answers, and a missing file
 * leaves the settings unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Host;
using Xunit;

namespace Melmedex.Simulation.GUI.Tests
{
    public class DesignAssessmentTests
    {
        readonly Bench bench = new Bench();
        /// <summary>
        /// The journal paths of built-in files are expected under this directory, which shows that
        /// InstallRoot feeds their location.
        /// </summary>
        readonly string installRoot = Directory.CreateTempSubdirectory().FullName;

        public DesignAssessmentTests()
        {
            bench.Do("set InstallRoot " + installRoot + "\nsystem DA DesignAssessment Customizable MELMEDEX\nsystem Static Static Structural MELMEDEX");
        }

        /// <summary>
        /// Compared with each menu item's Validity text, so the expected menu depends on the OS the
        /// tests run on.
        /// </summary>
        static string Platform => OperatingSystem.IsWindows() ? "Windows" : "Linux";

        static object Target => Bench.Property("DA", "Setup", "DesignAssessmentSetupSettingsType", "SolverTarget");

        static object UserFile => Bench.Property("DA", "Setup", "DesignAssessmentSetupSettingsType", "UserAttributeFile");

        /// <summary>
        /// Each call writes to its own new temp directory, while the name is always rules.xml; the
        /// stored UserAttributeFile is asserted to be that bare name.
        /// </summary>
        static string UserXml()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rules.xml");
            File.WriteAllText(file, "<rules/>");
            return file;
        }

        [Fact]
        public void TheSetupMenuShowsTheAssessmentTypesOfThisPlatform()
        {
            string menu = bench.Do("select DA Setup\nmenu");

            // Each entry's presence must equal its validity for this platform, so both a missing
            // entry and an extra one fail.
            foreach (var entry in Addin.DesignAssessmentContextMenuData.menuItems)
                Assert.Equal(entry.Validity.Contains(Platform), menu.Contains("Assessment Type > " + entry.Name));
            Assert.Contains("Assessment Type > Static Strength [uncheck]\n", menu);
            Assert.Contains("Assessment Type > Custom Rules\n", menu);
            Assert.Contains("Assessment Type > User Defined [uncheck] (SetDesignAssessmentUserFile)", menu);
            // A Static system's Setup cell shows no assessment menu at all.
            Assert.DoesNotContain("Assessment Type", bench.Do("select Static Setup\nmenu"));
        }

        [Fact]
        public void ABuiltInTypeProcessesItsFileAndBecomesTheTarget()
        {
            // Fatigue Life is journaled with the relative path rules/fatigue_life.xml, while
            // Static Strength resolves under the install root.
            var journal = bench.Journal("select DA Setup\nmenu\nrun Fatigue Life\nmenu\nrun Static Strength");

            Assert.Equal(new[] { "SetDesignAssessmentFile DA/Setup rules/fatigue_life.xml",
                "SetDesignAssessmentFile DA/Setup " + installRoot + "/aisol/DesignSpace/DSPages/xml/static_strength.xml" }, journal);
            Assert.Equal("Static Strength", Target);
            // Choosing a built-in type leaves the user attribute file empty.
            Assert.Equal("", UserFile);
            string menu = bench.Do("menu");
            Assert.Contains("Static Strength [check]", menu);
            Assert.Contains("Fatigue Life [uncheck]", menu);
        }

        [Fact]
        public void AChosenFileIsRecordedProcessedAndStored_AMissingOneChangesNothing()
        {
            string file = UserXml();
            // The queued path is the answer to the file prompt that Custom Rules raises.
            bench.Do("select DA Setup\nmenu\nrun Custom Rules", file);

            Assert.Equal("Custom Rules", Target);
            // Only the file name is stored in the setting, while the recent-files list and the
            // journal keep the full path.
            Assert.Equal("rules.xml", UserFile);
            Assert.Equal(file, Workbench.RecentFiles["Design Assessment Files"].Single());
            Assert.Equal("SetDesignAssessmentFile DA/Setup " + file, Workbench.Journal.Last());

            // Answering with a nonexistent path journals nothing, and the previous target stays.
            Assert.Empty(bench.Journal("run User Defined", file + ".missing"));
            Assert.Equal("Custom Rules", Target);

            bench.Do("run User Defined", file);
            // After User Defined through the menu, the target reads "UserDefined" and no menu
            // entry is checked.
            Assert.Equal("UserDefined", Target);
            Assert.DoesNotContain("[check]", bench.Do("menu"));
        }

        [Fact]
        public void TheSettingsRowsShowTheTypesAndTheUserFileOnlyWhenUserDefined()
        {
            string rows = bench.Do("select DA Setup\nprops");

            // Options are the platform-valid menu names in menu order, each quoted and joined by "
            // | ", with "User Defined" always last.
            Assert.Contains("[Design Assessment Settings] Assessment Type (SolverTarget) = \"Static Strength\"; options: "
                + string.Join(" | ", Addin.DesignAssessmentContextMenuData.menuItems.Where(m => m.Validity.Contains(Platform)).Select(m => "\"" + m.Name + "\""))
                + " | \"User Defined\"", rows);
            // The user file row stays hidden while the target is a built-in type.
            Assert.DoesNotContain("UserAttributeFile", rows);

            Assert.Equal(new[] { "SetDesignAssessmentFile DA/Setup rules/fatigue_life.xml" }, bench.Journal("prop SolverTarget Fatigue Life"));
            Assert.Equal("Fatigue Life", Target);

            // An empty answer journals nothing, yet the target still becomes "User Defined", and
            // the file row shows as read-only and empty.
            Assert.Empty(bench.Journal("prop SolverTarget User Defined", ""));
            Assert.Equal("User Defined", Target);
            Assert.Contains("User Attribute File (UserAttributeFile) = \"\" (read-only)", bench.Do("props"));

            string file = UserXml();
            bench.Do("prop SolverTarget User Defined", file);
            Assert.Equal("rules.xml", UserFile);
            Assert.Equal("SetDesignAssessmentFile DA/Setup " + file, Workbench.Journal.Last());
        }

        [Fact]
        public void ANewDesignAssessmentSystemGetsTheDefaultAttributeFile()
        {
            // Creating a DesignAssessment system journals the install root's static_strength.xml
            // for its Setup cell.
            var journal = bench.Journal("system DA2 DesignAssessment Customizable MELMEDEX");

            Assert.Equal(new[] { "SetDesignAssessmentFile DA2/Setup " + installRoot + "/aisol/DesignSpace/DSPages/xml/static_strength.xml" }, journal);
        }

        [Fact]
        public void UpdateCheckedItem_WithAnUnknownName_UnchecksEveryEntry()
        {
            // Built directly, without the shell, to test checking on the menu data alone.
            var data = new DesignAssessmentContextMenuData();

            data.UpdateCheckedItem("Fatigue Life");
            Assert.Equal("check", data.menuItems.Single(m => m.Name == "Fatigue Life").Image);
            // An unknown name unchecks every entry instead of keeping the last check.
            data.UpdateCheckedItem("unknown");
            Assert.All(data.menuItems, m => Assert.Equal("uncheck", m.Image));
        }
    }
}
