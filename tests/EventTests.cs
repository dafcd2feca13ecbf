/*
 * Tests CoreAddinEventHandler by raising events through the shell against a Static and a Modal
 * Structural system. Solve and ForceTableModelUpdate are checked for their effects, and
 * AfterAcquire for adding and removing a SystemType row in the property table. Further tests cover
 * objects created and removed when downstream containers link systems, and cell ID cache entries
 * and renumbering after deletes and moves. The last test checks the analysis type and icon
 * reported for the selection.
 */
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Events;
using Melmedex.Host;
using Xunit;

namespace Melmedex.Simulation.GUI.Tests
{
    public class EventTests
    {
        readonly Bench bench = new Bench();

        public EventTests()
        {
            bench.Do("system Static Static Structural MELMEDEX\nsystem Modal Modal Structural MELMEDEX");
        }

        /// <summary>
        /// Reads the Setup cell's SimulationSetup entity, where Solve stores its handler name.
        /// </summary>
        static object Handler(string system) => Bench.Property(system, "Setup", "SimulationSetup", "SolveHandlerName");

        [Fact]
        public void Solve_SetsTheHandlerAndUpdatesTheResultsOfItsEnvironmentsOnly()
        {
            // The test expects only Modal's Results to be updated and only Modal to get the
            // "Cluster" handler, while Static keeps an empty name.
            var journal = bench.Journal("raise Solve Cluster 2,9");

            Assert.Equal(new[] { "UpdateComponent Modal/Results" }, journal);
            Assert.Equal("Cluster", Handler("Modal"));
            Assert.Equal("", Handler("Static"));
        }

        [Fact]
        public void IsMatch_AdmitsOnlyItsThreeNamedEvents()
        {
            // Built directly to check event matching without raising anything.
            var handler = new CoreAddinEventHandler();

            foreach (var name in new[] { "FileSaveProjectSelected", "Solve", "ForceTableModelUpdate" })
                Assert.True(handler.IsMatch(new Event(name)));
            // Any name outside the three is rejected, shown here with AfterAcquire.
            Assert.False(handler.IsMatch(new Event("AfterAcquire")));
        }

        [Fact]
        public void ForceTableModelUpdate_RefreshesThePropertyViewInAnInteractiveSessionOnly()
        {
            // In a batch session the refresh count stays at zero; in an interactive one it goes up
            // by one per event.
            bench.Do("set Interactive false\nraise ForceTableModelUpdate");
            Assert.Equal(0, Workbench.PropertyViewRefreshes);

            bench.Do("set Interactive true\nraise ForceTableModelUpdate");
            Assert.Equal(1, Workbench.PropertyViewRefreshes);
        }

        [Fact]
        public void AfterAcquire_AddsTheSystemTypeOnce_TheNextSchematicSelectionRemovesIt()
        {
            // Two acquisitions on the same system still leave one SystemType row, which Single
            // checks.
            bench.Do("select Static Results\nraise AfterAcquire Static Results\nraise AfterAcquire Static Solution");
            Assert.Contains("property table shows SystemType", Workbench.Describe());
            Assert.Single(Workbench.Describe(), l => l.StartsWith("property table shows"));

            // A selection made under the Results layout keeps the row; only a selection under the
            // Schematic layout removes it.
            bench.Do("set Layout Results\nselect Static Setup");
            Assert.Contains("property table shows SystemType", Workbench.Describe());

            bench.Do("set Layout Schematic\nselect Static Setup");
            Assert.DoesNotContain("property table shows SystemType", Workbench.Describe());

            // Modal's row is named "SystemType 1", and selecting that system removes it.
            bench.Do("raise AfterAcquire Modal Results");
            Assert.Contains("property table shows SystemType 1", Workbench.Describe());
            bench.Do("select Modal");
            Assert.DoesNotContain("property table shows SystemType 1", Workbench.Describe());
        }

        [Fact]
        public void AfterAcquire_InBatch_AddsNothing()
        {
            bench.Do("set Interactive false\nraise AfterAcquire Static Results");

            Assert.DoesNotContain("property table shows SystemType", Workbench.Describe());
        }

        [Fact]
        public void DownstreamContainers_CreateAndRemoveTheObjectsOfTheSystemKind()
        {
            // A third system of kind RBD, needed for the rigid-body case below.
            bench.Do("system Rbd Transient Structural RBD");

            // Across the three cases, the expected flag follows the upstream system: Static gives
            // structural, Modal harmonic and Rbd rigid-body.
            Assert.Equal(new[] { "CreateObjectsForDownstream Static/Solution to Modal/Setup structural=True harmonic=False rigid-body=False" }, bench.Journal("link Static Modal"));
            Assert.Equal(new[] { "CreateObjectsForDownstream Modal/Solution to Static/Setup structural=False harmonic=True rigid-body=False" }, bench.Journal("link Modal Static"));
            Assert.Equal(new[] { "RemoveObjectsForDownstream Rbd/Solution from Modal/Setup structural=False harmonic=False rigid-body=True" },
                bench.Journal("raise DownstreamContainerRemoved Rbd Solution Modal Setup"));
        }

        [Fact]
        public void DeletedContainersLeaveTheCellIdCache_AMovedSystemGetsNewCellIds()
        {
            // Opening the Solution editor puts the cell in the ID cache; deleting the Solution
            // with "ok" at the prompt takes it out.
            bench.Do("select Static Solution\nrun EditSolution");
            Assert.Contains("cell ID cache holds Static/Solution", Workbench.Describe());

            bench.Do("run DeleteSolution", "ok");
            Assert.DoesNotContain("cell ID cache holds Static/Solution", Workbench.Describe());

            // Moving Static to column D renumbers its cells with D (Setup becomes D4), while Modal
            // keeps B3.
            bench.Do("move Static D");
            Assert.Equal("D4", CellId("Static", "Setup"));
            Assert.Equal("B3", CellId("Modal", "Model"));
        }

        static string CellId(string system, string cell) => DataModelHelper.GetProperty<string>(null, Workbench.Cell(system, cell).Component, "CellId");

        [Fact]
        public void IconAndAnalysisTypeOfTheSelectedSystem()
        {
            Assert.Contains("analysis type: \"Static\"\nicon: \"static_structural\"", bench.Do("select Static\nicon"));
            // A system of an unknown type reports "Custom" with an empty icon name.
            Assert.Contains("analysis type: \"Custom\"\nicon: \"\"", bench.Do("system Odd Custom Thing MELMEDEX\nselect Odd Setup\nicon"));
            // A select with no arguments leaves nothing selected, so the analysis type is empty.
            Assert.Contains("analysis type: \"\"", bench.Do("select\nicon"));
        }
    }
}
