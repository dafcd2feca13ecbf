/*
 * Drives the context-menu operations through Bench scripts. A test selects a cell, reads the menu
 * text, runs an operation and compares the journal of recorded host calls with an exact expected
 * sequence. A menu line reads label [image] (operation name), with ", disabled" appended when the
 * entry is greyed out, and assertions match on those fragments. xUnit builds a new instance per
 * test, so each test starts from a fresh Bench with one Static Structural system named Static, and
 * preferences changed with set do not carry over.
 */
using System.IO;
using System.Linq;
using Melmedex.Host;
using Xunit;

namespace Melmedex.Simulation.GUI.Tests
{
    public class OperationTests
    {
        readonly Bench bench = new Bench();

        public OperationTests()
        {
            bench.Do("system Static Static Structural MELMEDEX");
        }

        [Fact]
        public void DeleteSolution_AsksThenRemovesSolutionAndResults()
        {
            Assert.Contains("Delete [delete] (DeleteSolution)\n", bench.Do("select Static Solution\nmenu"));

            // The second argument of Do answers the confirmation prompt. With cancel the output
            // has no line starting with "- " and the system keeps all five cells.
            Assert.DoesNotContain("\n- ", bench.Do("run DeleteSolution", "cancel"));
            Assert.Equal(5, Workbench.System("Static").Cells.Count);

            // Confirming removes the Solution and Results cells, leaves Geometry, Model and Setup
            // in that order, and marks the setup as setup-only.
            bench.Do("run DeleteSolution", "ok");
            Assert.Equal(new[] { "Geometry", "Model", "Setup" }, Workbench.System("Static").Cells.Select(c => c.Cell));
            Assert.Equal(true, Bench.Property("Static", "Setup", "SimulationSetup", "IsSetupOnly"));
            // A design assessment Solution never offers Delete.
            Assert.DoesNotContain("Delete", bench.Do("system DA DesignAssessment Customizable MELMEDEX\nselect DA Solution\nmenu"));
        }

        [Fact]
        public void BetaEntries_AreHiddenWithoutTheBetaPreference()
        {
            // ShowBetaOptions is left unset, so the system menu, Static Model and the shared
            // EnhancedModel must all omit every Beta entry.
            bench.Do("system ACP Static Structural MELMEDEX enhanced\nshare Static ACP");
            string menus = bench.Do("select Static\nmenu\nselect Static Model\nmenu\nselect ACP EnhancedModel\nmenu");

            Assert.DoesNotContain("Beta", menus);
        }

        [Fact]
        public void DuplicateAllAnalyses_OnAModelOthersShare_ExportsAndImportsItBack()
        {
            bench.Do("set ShowBetaOptions true\nsystem Other Static Structural MELMEDEX");
            // On an unshared model the entry is listed but disabled. Once Static shares with Other
            // it becomes enabled.
            Assert.Contains("(DuplicateAllAnalyses), disabled", bench.Do("select Static Model\nmenu"));
            Assert.Contains("Duplicate All Analyses (Beta) [copy] (DuplicateAllAnalyses)\n", bench.Do("share Static Other\nmenu"));

            var journal = bench.Journal("run DuplicateAllAnalyses");

            // The operation exports the model to a temp.mechdat file under dp0/global/MECH in the
            // project directory, imports it back into the same model, and the file no longer
            // exists afterwards.
            string temp = Path.Combine(Workbench.Project.FileManager.ProjectDirectory, "dp0", "global", "MECH", "temp.mechdat");
            Assert.Equal(new[] { "Export Static/Model to " + temp, "ImportLegacyDatabase " + temp + " (model of Static/Model)" }, journal);
            Assert.False(File.Exists(temp));
        }

        [Fact]
        public void ReleaseLicense_OnAPendingSolutionWhoseEditorRunsWithoutUI()
        {
            // The Solution is pending and its editor runs hidden. Under the default
            // ReleaseLicenseForPendingJobs setting the entry still stays off the menu.
            bench.Do("pending Static Solution\neditor Static hidden\nselect Static Solution");
            Assert.DoesNotContain("Release License", bench.Do("menu"));

            // With the On Demand setting the entry appears. Running it releases the license of the
            // Model cell, not of the Solution cell.
            Assert.Contains("Release License [mechanical] (ReleaseLicense)\n", bench.Do("set ReleaseLicenseForPendingJobs On Demand\nmenu"));
            Assert.Equal(new[] { "ReleaseLicense Static/Model" }, bench.Journal("run ReleaseLicense"));
            // Once the editor runs with its UI, the entry is gone again.
            Assert.DoesNotContain("Release License", bench.Do("editor Static ui\nmenu"));
        }

        [Fact]
        public void MigrateACPWorkflow_OnAnEnhancedModel()
        {
            // Beta is on and the enhanced ACP model is selected, so the migrate entry shows and
            // its run journals the EnhancedModel cell.
            string menu = bench.Do("set ShowBetaOptions true\nsystem ACP Static Structural MELMEDEX enhanced\nselect ACP EnhancedModel\nmenu");

            Assert.Contains("Migrate ACP Workflow...(Beta) [acp_pre] (MigrateLegacyACPWorkFlow)\n", menu);
            Assert.Equal(new[] { "MigrateLegacyACPWorkFlow ACP/EnhancedModel" }, bench.Journal("run MigrateLegacyACPWorkFlow"));
        }

        [Fact]
        public void OpenSystemDirectory_OpensTheSystemFolderOfTheActiveDesignPoint()
        {
            Assert.Contains("Open System Directory (Beta) [open_folder] (OpenContainingFolder)\n", bench.Do("set ShowBetaOptions true\nselect Static\nmenu"));

            var journal = bench.Journal("run OpenContainingFolder");

            // The target folder is dp0/SYS under the project directory, and it exists after the
            // run.
            string folder = Path.Combine(Workbench.Project.FileManager.ProjectDirectory, "dp0", "SYS");
            Assert.Equal(new[] { "OpenContainingFolder " + folder }, journal);
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void MonitorDcsJob_OpensTheUrlOfTheFocusedCell()
        {
            // The press command makes the given address the focused cell's value. The journal
            // holds a single OpenURL with that same text.
            Assert.Equal(new[] { "OpenURL https://dcs.example/jobs/7" }, bench.Journal("press https://dcs.example/jobs/7"));
        }

        [Fact]
        public void TransferToDesignValidation_DuplicatesTheUpstreamAnalysisAndLinksTheOptimization()
        {
            // With IsUnix false both transfer variants can appear. Static shares with Opt and is
            // linked to it, so the Results cell offers them.
            bench.Do("set IsUnix false\nsystem Opt StructuralOptimization Structural MELMEDEX\nshare Static Opt\nlink Static Opt\nselect Opt Results");
            string menu = bench.Do("menu");
            Assert.Contains("Transfer to Design Validation System (Geometry) [mechanical] (TransferToDesignValidationSystemGeometry)\n", menu);
            Assert.Contains("Transfer to Design Validation System (Model) [mechanical] (TransferToDesignValidationSystemModel)\n", menu);
            // While Static's editor is busy and shows its UI, the Model transfer is disabled.
            Assert.Contains("(TransferToDesignValidationSystemModel), disabled", bench.Do("editor Static busy\neditor Static ui\nmenu"));

            // With the editor freed, the Geometry transfer duplicates Opt's model with environment
            // 1 into a new system named Static Copy. It then resets that copy's geometry and
            // copies Opt's geometry preferences into it.
            var journal = bench.Journal("editor Static free\nrun TransferToDesignValidationSystemGeometry");
            Assert.Equal(new[] { "InternalMultiSystemDuplicate Opt/Model environment 1 to Static Copy", "ResetComponent Static Copy/Geometry",
                "CopyGeometryPreferences Opt/Geometry to Static Copy/Geometry" }, journal);
            // The copy's Geometry cell takes Opt Results as a source, which links the optimization
            // to the validation system.
            Assert.Contains(Workbench.Cell("Opt", "Results"), Workbench.Cell("Static Copy", "Geometry").Sources.Select(s => s.Value));

            // A second transfer picks the next free name, Static Copy 2, and links its Model cell
            // to Opt Results instead.
            bench.Do("run TransferToDesignValidationSystemModel");
            Assert.Contains(Workbench.Cell("Opt", "Results"), Workbench.Cell("Static Copy 2", "Model").Sources.Select(s => s.Value));
        }

        [Fact]
        public void Transfer_WithoutSharedEnvironment_PublishesTheMessage_AndGeometryIsHiddenOnUnix()
        {
            // Linked but not shared, no Transfer entry is offered.
            bench.Do("system Opt StructuralOptimization Structural MELMEDEX\nlink Static Opt\nselect Opt Results");
            Assert.DoesNotContain("Transfer", bench.Do("menu"));

            // Run by name anyway, the operation journals nothing and publishes exactly one
            // information message.
            Assert.Empty(bench.Journal("run TransferToDesignValidationSystemModel"));
            Assert.StartsWith("Information: In order to create a Validation System", Workbench.Messages.Single());

            // After sharing, setting IsUnix to true hides the Geometry variant and keeps the Model
            // one.
            string menu = bench.Do("share Static Opt\nset IsUnix true\nmenu");
            Assert.DoesNotContain("(Geometry)", menu);
            Assert.Contains("(TransferToDesignValidationSystemModel)", menu);
        }

        [Fact]
        public void UpdateCadUnits_IsNeverShownButRunsByName()
        {
            // The entry never reaches the menu, yet running it by name still journals a CAD unit
            // update on the Model cell.
            Assert.DoesNotContain("Update CAD Units", bench.Do("select Static Model\nmenu"));
            Assert.Equal(new[] { "UpdateCADUnitSystem Static/Model" }, bench.Journal("run UpdateCADUnitSystem"));
        }

        [Fact]
        public void CloseAllHiddenEditors_StopsTheHiddenOnesOnly()
        {
            // Static's editor runs hidden and Other's with its UI. Closing all hidden editors
            // stops only Static, and Other's editor keeps running.
            bench.Do("set ShowBetaOptions true\nsystem Other Static Structural MELMEDEX\neditor Static hidden\neditor Other ui\nselect Static");
            Assert.Contains("Close All Hidden Mechanical Editors (Beta) (CloseAllHiddenMechanicalEditors)\n", bench.Do("menu"));

            Assert.Equal(new[] { "CloseHiddenMechanicalEditor Static" }, bench.Journal("run CloseAllHiddenMechanicalEditors"));
            Assert.True(Workbench.System("Other").Editor.IsRunning());
        }
    }
}
