/*
 * Tests the editor commands of the Model, Setup, Solution and Results cells through the shell. The
 * fixture uses a plain Static Structural system and an "ACP" system built with "enhanced
 * assembly", which has an EnhancedModel cell and a geometry preview. Each Edit command must appear
 * only on its own cell. When upstream cells need a refresh, the editor starts hidden and refreshes
 * them in upstream order before the edit. A failed refresh or preview exits the editor and reports
 * an error. Other tests cover declining the refresh prompt, disabled states, read-only editing,
 * Post and PreviewGeometry.
 */
using System.Linq;
using Melmedex.Host;
using Xunit;

namespace Melmedex.Simulation.GUI.Tests
{
    public class EditTests
    {
        readonly Bench bench = new Bench();

        public EditTests()
        {
            // The trailing "enhanced assembly" gives ACP the EnhancedModel cell and the preview
            // entry used below.
            bench.Do("system Static Static Structural MELMEDEX\nsystem ACP Static Structural MELMEDEX enhanced assembly");
        }

        /// <summary>The menu of each cell of the Static system, one string per cell.</summary>
        string[] Menus() => new[] { "Model", "Setup", "Solution", "Results" }.Select(c => bench.Do("select Static " + c + "\nmenu")).ToArray();

        [Fact]
        public void EditModel_OnTheModelCellsOnly()
        {
            // Indexes 0 to 3 are the Model, Setup, Solution and Results menus, in that order.
            var menus = Menus();
            Assert.Contains("Edit... [mechanical] (EditModel)\n", menus[0]);
            Assert.All(menus.Skip(1), m => Assert.DoesNotContain("(EditModel)", m));
            // A plain edit with nothing to refresh journals only the edit, marked "with UI".
            Assert.Equal(new[] { "EditModel Static/Model with UI" }, bench.Journal("select Static Model\nrun EditModel"));

            Assert.Contains("Edit... [mechanical] (EditEnhancedModel)\n", bench.Do("select ACP EnhancedModel\nmenu"));
            Assert.Equal(new[] { "EditEnhancedModel ACP/EnhancedModel with UI" }, bench.Journal("run EditEnhancedModel"));
        }

        [Fact]
        public void EditSetup_OnTheSetupCellOnly()
        {
            var menus = Menus();
            Assert.Contains("Edit... [mechanical] (EditSetup)\n", menus[1]);
            Assert.Single(menus, m => m.Contains("(EditSetup)"));
            Assert.Equal(new[] { "EditSetup Static/Setup with UI" }, bench.Journal("select Static Setup\nrun EditSetup"));
        }

        [Fact]
        public void EditSolution_OnTheSolutionCellOnly()
        {
            var menus = Menus();
            Assert.Contains("Edit... [mechanical] (EditSolution)\n", menus[2]);
            Assert.Single(menus, m => m.Contains("(EditSolution)"));
            Assert.Equal(new[] { "EditSolution Static/Solution with UI" }, bench.Journal("select Static Solution\nrun EditSolution"));
        }

        [Fact]
        public void EditResult_RefreshesTheUpstreamCellsInOrderFirst()
        {
            var menus = Menus();
            Assert.Contains("Edit... [mechanical] (EditResult)\n", menus[3]);
            Assert.Single(menus, m => m.Contains("(EditResult)"));

            // With Model marked RefreshRequired, EditResult first starts the editor hidden, which
            // is not recorded. It then refreshes Model, Setup, Solution and Results in upstream
            // order, and the edit comes last.
            var journal = bench.Journal("state Static Model RefreshRequired\nselect Static Results\nrun EditResult");

            Assert.Equal(new[] { "StartSimulationEditor Static/Results hidden (not recorded)", "RefreshComponent Static/Model", "RefreshComponent Static/Setup",
                "RefreshComponent Static/Solution", "RefreshComponent Static/Results", "EditResult Static/Results with UI" }, journal);
        }

        [Fact]
        public void Refresh_DeclinedAtThePrompt_TheEditRunsAlone()
        {
            // ParameterSendNeeded on Setup makes EditSolution ask before refreshing: answering
            // "no" journals only the edit, while answering "yes" journals five entries.
            bench.Do("state Static Setup ParameterSendNeeded\nselect Static Solution");

            Assert.Equal(new[] { "EditSolution Static/Solution with UI" }, bench.Journal("run EditSolution", "no"));
            Assert.Equal(5, bench.Journal("run EditSolution", "yes").Count);
        }

        [Fact]
        public void Refresh_ThatFails_ExitsTheEditorAndReachesTheUser()
        {
            // The forced failure hits Setup, yet the editor exit is journaled against
            // Static/Model, and the editor is no longer running afterwards.
            string output = bench.Do("state Static Model RefreshRequired\nfail refresh Static Setup\nselect Static Setup\nrun EditSetup");

            Assert.Contains("error: The refresh of Static/Setup failed.", output);
            Assert.Equal("ExitSimulationEditor Static/Model (not recorded)", Workbench.Journal.Last());
            Assert.False(Workbench.System("Static").Editor.IsRunning());

            // When the failing cell is the one being edited, the message also reaches
            // Workbench.Messages, written "Error:" rather than the output's "error:".
            bench.Do("state ACP Model RefreshRequired\nfail refresh ACP Model\nselect ACP Model\nrun EditModel");
            Assert.Equal("ExitSimulationEditor ACP/Model (not recorded)", Workbench.Journal.Last());
            Assert.Equal("Error: The refresh of ACP/Model failed.", Workbench.Messages.Last());
        }

        [Fact]
        public void Refresh_OfAnEnhancedModel_RefreshesTheCoreModelFirst()
        {
            // Only the core Model and the EnhancedModel are refreshed, core first; no downstream
            // cell is touched.
            var journal = bench.Journal("state ACP Model RefreshRequired\nselect ACP EnhancedModel\nrun EditEnhancedModel");

            Assert.Equal(new[] { "StartSimulationEditor ACP/EnhancedModel hidden (not recorded)", "RefreshComponent ACP/Model",
                "RefreshComponent ACP/EnhancedModel", "EditEnhancedModel ACP/EnhancedModel with UI" }, journal);
        }

        [Fact]
        public void Edit_IsDisabledDuringADesignPointUpdate_AndOnASharedModel()
        {
            // A design point update on the cell disables its edit, and so does sharing Static's
            // model with ACP, seen from ACP's Model.
            Assert.Contains("(EditSetup), disabled", bench.Do("dpupdate Static Setup\nselect Static Setup\nmenu"));
            Assert.Contains("(EditModel), disabled", bench.Do("share Static ACP\nselect ACP Model\nmenu"));
        }

        [Fact]
        public void ReadOnlyEditing_ExcludesNormalEditingAndTheOtherWayRound()
        {
            // After a read-only edit, the normal EditSetup is disabled while the read-only entry
            // stays enabled.
            Assert.Equal(new[] { "EditSetup Static/Setup with UI read-only" }, bench.Journal("select Static Setup\nrun EditSetupInReadOnlyMode"));
            string menu = bench.Do("menu");
            Assert.Contains("(EditSetup), disabled", menu);
            Assert.Contains("Edit in Read-Only Mode... [mechanical] (EditSetupInReadOnlyMode)\n", menu);

            // The reverse holds: a normal edit of Results disables its read-only entry.
            menu = bench.Do("select Static Results\nrun EditResult\nmenu");
            Assert.Contains("Edit... [mechanical] (EditResult)\n", menu);
            Assert.Contains("Edit in Read-Only Mode... [mechanical] (EditResultInReadOnlyMode), disabled", menu);

            // With the editor stopped and Solution marked Stale, read-only editing of Solution is
            // disabled.
            Assert.Contains("(EditSolutionInReadOnlyMode), disabled", bench.Do("editor Static stop\nstate Static Solution Stale\nselect Static Solution\nmenu"));
        }

        [Fact]
        public void Post_ShowsOnResultsWithADummyModelOnly()
        {
            // Post appears only after "dummy Static" gives the system a dummy model.
            Assert.DoesNotContain("Post...", bench.Do("select Static Results\nmenu"));
            Assert.Contains("Post... [mechanical] (EditPostResult)\n", bench.Do("dummy Static\nmenu"));
            Assert.Equal(new[] { "EditPostResult Static/Results with UI" }, bench.Journal("run EditPostResult"));
        }

        [Fact]
        public void PreviewGeometry_StartsTheEditorPreviewsAndReopensTheModel()
        {
            Assert.DoesNotContain("Preview", bench.Do("select Static Model\nmenu"));
            Assert.Contains("Preview Assembled Geometry [mechanical] (PreviewGeometry)\n", bench.Do("select ACP Model\nmenu"));

            // The preview runs in a hidden editor, then the model is reopened with UI without
            // being recorded.
            Assert.Equal(new[] { "StartSimulationEditor ACP/Model hidden (not recorded)", "PreviewGeometry ACP/Model", "EditModel ACP/Model with UI (not recorded)" },
                bench.Journal("run PreviewGeometry"));
            // An Updating state on the model disables the preview.
            Assert.Contains("(PreviewGeometry), disabled", bench.Do("state ACP Model Updating\nmenu"));
        }

        [Fact]
        public void PreviewGeometry_ThatFails_ExitsTheEditorAndTellsTheUser()
        {
            // The editor is first started visibly with "editor ACP ui", and a failed preview still
            // exits it.
            string output = bench.Do("editor ACP ui\nfail preview ACP Model\nselect ACP Model\nrun PreviewGeometry");

            Assert.Contains("error: Please Update Upstream Components before performing Preview Geometry", output);
            Assert.Equal("ExitSimulationEditor ACP/Model (not recorded)", Workbench.Journal.Last());
            Assert.False(Workbench.System("ACP").Editor.IsRunning());
        }
    }
}
