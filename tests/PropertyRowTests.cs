/*
 * Checks the property rows shown for a selected cell; each test starts from a Bench holding a
 * Static Structural system with its Solution selected. The props output prints each row as an
 * optional [category], the label, (name), = and a quoted value. A row then ends either with ";
 * options:" and the choices separated by |, or with "(read-only)". The prop command stores a value
 * on the selected cell, while set changes a preference.
 */
using Xunit;

namespace Melmedex.Simulation.GUI.Tests
{
    public class PropertyRowTests
    {
        readonly Bench bench = new Bench();

        public PropertyRowTests()
        {
            bench.Do("system Static Static Structural MELMEDEX\nselect Static Solution");
        }

        [Fact]
        public void TheSolutionShowsTheSolutionProcessRows()
        {
            string rows = bench.Do("props");

            Assert.Contains("[Solution Process] Update Option (UpdateOption) = \"Use application default\"; options: \"Use application default\" | \"Submit to Remote Solve Manager\"", rows);
            Assert.Contains("Solve Process Setting (SolveProcessSetting) = \"Use default solve handler\" (read-only)", rows);
            Assert.Contains("Solve Manager (SolveManager) = \"\" (read-only)", rows);
            // The DefaultSolveHandler preference changes what the read-only Solve Process Setting
            // displays.
            Assert.Contains("Solve Process Setting (SolveProcessSetting) = \"My Computer\" (read-only)", bench.Do("set DefaultSolveHandler My Computer\nprops"));
        }

        [Theory]
        [InlineData("", false, false)]
        [InlineData("RSM", true, false)]
        [InlineData("DCS", false, true)]
        public void QueueShowsForRsm_ServerAndUserForDcs(string target, bool queue, bool server)
        {
            string rows = bench.Do("prop SolutionExecutionTarget " + target + "\nprops");

            Assert.Equal(queue, rows.Contains("(Queue)"));
            Assert.Equal(server, rows.Contains("(ServerUrl)"));
            Assert.Equal(server, rows.Contains("(UserName)"));
            Assert.Contains("(SolveManager)", rows);
        }

        [Fact]
        public void RemoteModeOffersTheRemoteHandlersAndKeepsAStoredOne()
        {
            // In remote mode the options come from the RemoteSolveHandlers preference. The stored
            // Old Queue is not among them, so it is appended last and stays selected.
            string rows = bench.Do("set RemoteSolveHandlers Cluster A,Cluster B\nprop UpdateOption Submit to Remote Solve Manager\nprop SolveProcessSetting Old Queue\nprops");

            Assert.Contains("Solve Process Setting (SolveProcessSetting) = \"Old Queue\"; options: \"Cluster A\" | \"Cluster B\" | \"Old Queue\"\n", rows);
        }

        [Fact]
        public void ADesignAssessmentSolutionHasNoSolutionProcessRows()
        {
            // A design assessment Solution lacks the whole Solution Process category.
            Assert.DoesNotContain("Solution Process", bench.Do("system DA DesignAssessment Customizable MELMEDEX\nselect DA Solution\nprops"));
        }

        [Fact]
        public void TheModelShowsTheOfferedLicenses_AStoredOneNoLongerOfferedShowsAsThePreference()
        {
            // Options list an empty "use license preference" entry first and then each offered
            // feature as key with its label. Once pro is no longer offered, the stored value shows
            // as empty, which is the preference.
            string rows = bench.Do("set LicenseFeatures ent=Enterprise;pro=Pro\nselect Static Model\nprop License pro\nprops");

            Assert.Contains("[Licenses] License (License) = \"pro\"; options: \"\" (Use License Preference) | \"ent\" (Enterprise) | \"pro\" (Pro)", rows);
            Assert.Contains("License (License) = \"\"; options:", bench.Do("set LicenseFeatures ent=Enterprise\nprops"));
        }
    }
}
