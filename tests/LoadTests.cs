/*
 * Checks what loading sets up. A default Bench loads, which registers the workbench operations and
 * fills the design assessment context menu data from the attribute template. A Bench built with
 * load: false shows that loading throws an IO error when the module root holds no template.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Host;
using Xunit;

namespace Melmedex.Simulation.GUI.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_RegistersTheOperationsAndReadsTheTemplate_UnloadStopsTheEventHandler()
        {
            var bench = new Bench();

            Assert.Contains(typeof(EditSetup), Workbench.Operations);
            Assert.Contains(typeof(SetDesignAssessmentUserFile), Workbench.Operations);
            // The exact count of 23 operations fails if any operation is added or dropped.
            Assert.Equal(23, Workbench.Operations.Count);
            Assert.Equal("Assessment Type", Addin.DesignAssessmentContextMenuData.BaseMenuName);
            var custom = Addin.DesignAssessmentContextMenuData.menuItems.Single(m => m.bHasRFL);
            Assert.Equal("Design Assessment Files", custom.RFLType);
            Assert.True(custom.bRFLBrowse);
            Assert.Equal("check", Addin.DesignAssessmentContextMenuData.menuItems.Single(m => m.bDefaultItem).Image);

            // After the script's quit, a raised local solve yields no journal entries and the
            // solve handler name stays empty, so quitting has detached the handler.
            bench.Do("system Static Static Structural MELMEDEX\nquit");
            var journal = bench.Journal("raise Solve Local 1");

            Assert.Empty(journal);
            Assert.Equal("", Bench.Property("Static", "Setup", "SimulationSetup", "SolveHandlerName"));
        }

        [Fact]
        public void Load_FailsWithoutAttributeTemplate()
        {
            var bench = new Bench(load: false);
            Workbench.Set("ModuleRoot", Directory.CreateTempSubdirectory().FullName);

            Assert.ThrowsAny<IOException>(() => bench.Shell.Load());
        }
    }
}
