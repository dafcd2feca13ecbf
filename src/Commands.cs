/*
 * Context-menu operations for simulation system cells on the project schematic: deleting a
 * solution cell, duplicating all analyses, and two Edit entries that open the model or enhanced
 * model container. Each class pairs Invoke, which runs when the user picks the entry, with a
 * callback that sets Visible and Enabled from the view's selection and the project state. The two
 * edit classes supply only the container, status text, command and visibility rules, and
 * EditModelBase uses these. Delete and Duplicate both check first that the editor is not busy with
 * the container they will touch, through ThrowBusyExceptionIfMechanicalEditorBusy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Locale;
using Melmedex.Core.Preference.Queries;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Toolkit;
using Melmedex.Utilities;

namespace Melmedex.Simulation.GUI
{
	[Visibility(AttributeOptions.AnalysisSystem | AttributeOptions.ToplevelSystem | AttributeOptions.Component)]
	[GuiOperation("Delete", ImageName = "delete", AllowNestedOperations = true)]
	[ContextMenuEntry(Priority = 4.9f, IsDefault = false)]
	public class DeleteSolution : IGuiOperation, IGuiOperationContainer
	{
		public void Invoke(GuiOperationContext context)
		{
			// Set before any other step and cleared in the finally block, so the flag is true for
			// the whole deletion and is reset even when the user cancels, a lookup returns early
			// or a command throws.
			Simulation.Core.Addin.StaticHelper._deletingSolutionCell = true;
			try
			{
				using (new StatusBarMessageHelper(context, this, Message.Format("Deleting solution cell...")))
				{
					// Choosing Cancel ends the operation with nothing changed.
					if (MessageBox.Show(UIManager.Instance.MainWindow.Window, Message.Format("This operation will destroy all solution data for this system."), "Melmedex Workbench", MessageBoxType.Warning, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
					{
						return;
					}
					DataContainerReference solutionDataContainer = Addin.GetSolutionDataContainer(context.View, context.Project);
					if (solutionDataContainer == null)
					{
						return;
					}
					Simulation.Core.Addin.ThrowBusyExceptionIfMechanicalEditorBusy(context.CommandContext, solutionDataContainer);
					// Looks for the results container whose source solution is this solution
					// container. If several match, the last one in the collection is kept; if none
					// match, resultsContainer stays null.
					ReadOnlyCollection<DataContainerReference> resultsContainers = context.CommandContext.Project.GetContainersByType("Melmedex.Simulation.Core.Addin:SimulationResults");
					DataContainerReference resultsContainer = null;
					DataSourceHelper dataSourceHelper = new DataSourceHelper(context.CommandContext);
					foreach (DataContainerReference container in resultsContainers)
					{
						if (dataSourceHelper.GetSourceContainer(container, "Melmedex.Simulation.Core.Addin:SimulationSolution", false).Equals(solutionDataContainer))
						{
							resultsContainer = container;
						}
					}
					UISelection<DataReference> selection = context.View.GetSelection<DataReference>();
					DataReference solutionComponent = null;
					DataReference resultsComponent = null;
					// The selected cell whose DataContainer property is the solution container is
					// the component that will be removed.
					foreach (DataReference selected in selection)
					{
						if (selected.Type == "Component" && DataModelHelper.GetProperty<DataContainerReference>(context.CommandContext, selected, "DataContainer") == solutionDataContainer)
						{
							solutionComponent = selected;
						}
					}
					DataContainerReference staticContainer = context.CommandContext.Project.GetStaticContainer(CreateSchematicCommand.StaticID);
					IEnumerable<DataReference> systems = ProjectSchematicHelper.GetDataReferencesByType(context.CommandContext, staticContainer, "System");
					DataReference parentSystem = null;
					// Walks each System and its components to find the system that owns the
					// solution component. In the same pass it records the component bound to the
					// results container. The break comes after a system's full component list, so
					// the search covers the owning system and the systems before it.
					foreach (DataReference system in systems)
					{
						foreach (DataReference component in DataModelHelper.GetProperty<IEnumerable<DataReference>>(context.CommandContext, system, "Components"))
						{
							if (component.Equals(solutionComponent))
							{
								parentSystem = system;
							}
							else if (DataModelHelper.GetProperty<DataContainerReference>(context.CommandContext, component, "DataContainer") == resultsContainer)
							{
								resultsComponent = component;
							}
						}
						if (parentSystem != null)
						{
							break;
						}
					}
					// The setup entity is read while the solution container is still in the
					// project. It is flagged setup-only only after both components have been
					// removed.
					DataReference entity = dataSourceHelper.GetEntity(solutionDataContainer, dataSourceHelper.GetSimulationSetupEntityType(solutionDataContainer));
					if (resultsComponent != null)
					{
						// The results component is removed before the solution component it is
						// sourced from, and only if one was found.
						RemoveComponentFromProjectCommand.InvokeAndWait(context.CommandContext, resultsComponent, parentSystem);
					}
					RemoveComponentFromProjectCommand.InvokeAndWait(context.CommandContext, solutionComponent, parentSystem);
					if (entity != null)
					{
						SetIsSetupOnly.InvokeAndWait(context.CommandContext, entity, true);
					}
				}
			}
			finally
			{
				Simulation.Core.Addin.StaticHelper._deletingSolutionCell = false;
			}
		}

		/// <summary>
		/// Hidden when the view yields no solution container. Disabled while a design point update
		/// runs or a coupled server container exists. Otherwise visible only when a solution
		/// container is selected and the analysis is neither ShapeOptimization nor
		/// DesignAssessment.
		/// </summary>
		public void GuiItemCallBack(GuiInformationContext guiInformation)
		{
			IQueryContext queryContext = guiInformation.QueryContext;
			DataContainerReference solutionDataContainer = Addin.GetSolutionDataContainer(guiInformation.View, queryContext.Project);
			if (solutionDataContainer == null)
			{
				guiInformation.Visible = false;
				return;
			}
			if (Simulation.Core.Addin.IsRunningDesignPointUpdate(queryContext, solutionDataContainer) || GetCoupledServerContainerQuery.InvokeAndWait(queryContext, solutionDataContainer) != null)
			{
				guiInformation.Enabled = false;
				return;
			}
			bool isSolutionSelected = Addin.IsSimulationSolutionContainerSelected(guiInformation.View, queryContext.Project);
			bool isShapeOptimization = Addin.GetAnalysisType(guiInformation).Equals("ShapeOptimization");
			bool isDesignAssessment = Addin.GetAnalysisType(guiInformation).Equals("DesignAssessment");
			guiInformation.Visible = (isSolutionSelected && !isShapeOptimization && !isDesignAssessment);
		}
	}

	[Visibility(AttributeOptions.AnalysisSystem | AttributeOptions.ToplevelSystem | AttributeOptions.Component)]
	[GuiOperation("Duplicate All Analyses (Beta)", ImageName = "copy", AllowNestedOperations = true)]
	[ContextMenuEntry(Priority = 4.5f, IsDefault = false)]
	public class DuplicateAllAnalyses : IGuiOperation, IGuiOperationContainer
	{
		public void Invoke(GuiOperationContext context)
		{
			using (new StatusBarMessageHelper(context, this, Message.Format("Duplicating All Analyses...")))
			{
				DataContainerReference modelDataContainer = Addin.GetModelDataContainer(context.View, context.Project);
				if (modelDataContainer == null)
				{
					return;
				}
				Simulation.Core.Addin.ThrowBusyExceptionIfMechanicalEditorBusy(context.CommandContext, modelDataContainer);
				// Duplication is done by exporting the model container to a fixed temp.mechdat
				// file in the MECH add-in work directory and importing that file as a legacy
				// database. The file is deleted afterwards only if both commands return without
				// throwing.
				string tempFilePath = Path.Combine(context.Project.FileManager.GetGlobalAddinWorkDirectoryPath("MECH"), "temp.mechdat");
				Melmedex.Simulation.Core.Commands.Export.InvokeAndWait(context.CommandContext, modelDataContainer, tempFilePath);
				ImportLegacyDatabase.InvokeAndWait(context.CommandContext, tempFilePath, false, null, null);
				File.Delete(tempFilePath);
			}
		}

		/// <summary>
		/// Shown only when the ShowBetaOptions preference is on and the model container carries a
		/// system type object. Enabled only when the selection is not a shared component, a
		/// MechanicalModel exists with a ModelId other than -1, and some component's DataSharedFrom
		/// points at the selected cell.
		/// </summary>
		public void GuiItemCallBack(GuiInformationContext guiInformation)
		{
			IQueryContext queryContext = guiInformation.QueryContext;
			if (!IsBetaKeySelected(queryContext))
			{
				guiInformation.Visible = false;
				return;
			}
			guiInformation.Visible = true;

			DataContainerReference modelDataContainer = Addin.GetModelDataContainer(guiInformation.View, queryContext.Project);
			if (modelDataContainer == null)
			{
				guiInformation.Visible = false;
				return;
			}
			DataObjectContainer dataObjectContainer = queryContext.Project.GetContainerObject(modelDataContainer, StringConstants.SimulationStringConstants.szMagicKey);
			if (dataObjectContainer == null)
			{
				guiInformation.Visible = false;
				return;
			}
			SystemTypeObject systemType = Addin.GetDataObject<SystemTypeObject>(dataObjectContainer);
			if (systemType == null)
			{
				guiInformation.Visible = false;
				return;
			}
			DataReference selectedReference = guiInformation.View.GetSingleUISelection<DataReference>();
			if (selectedReference != null && IsComponentSharedQuery.InvokeAndWait(queryContext, selectedReference))
			{
				guiInformation.Enabled = false;
				return;
			}
			// When no MechanicalModel is found, the entry stays visible but is disabled.
			DataReference mechanicalModel = ProjectSchematicHelper.GetDataReferencesByType(queryContext, modelDataContainer, "MechanicalModel").TryFirst();
			if (mechanicalModel == null)
			{
				guiInformation.Enabled = false;
				return;
			}
			if (DataModelHelper.GetProperty<int>(queryContext, mechanicalModel, "ModelId") == -1)
			{
				guiInformation.Enabled = false;
				return;
			}
			DataContainerReference staticContainer = queryContext.Project.GetStaticContainer(CreateSchematicCommand.StaticID);
			IEnumerable<DataReference> components;
			// Only the component lookup runs under the static container's read lock. The lock is
			// released before each component's properties are read below.
			using (queryContext.ContainerReadLock(staticContainer))
			{
				components = queryContext.Project.GetDataReferencesByType(staticContainer, "Component");
			}
			bool isSharedFromSelection = false;
			foreach (DataReference component in components)
			{
				DataReference sharedFrom = DataModelHelper.GetProperty<DataReference>(queryContext, component, "DataSharedFrom");
				// With no selection this test never succeeds, so the entry ends up disabled.
				if (selectedReference != null && sharedFrom != null && sharedFrom.DataIdentifier.Equals(selectedReference.DataIdentifier))
				{
					isSharedFromSelection = true;
				}
			}
			guiInformation.Enabled = isSharedFromSelection;
		}

		private static bool IsBetaKeySelected(IQueryContext context)
		{
			// The preference value is unboxed directly, so it must be a bool.
			return (bool)GetPreferenceValueQuery.InvokeAndWait(context, "ShowBetaOptions");
		}
	}

	/// <summary>
	/// Opens the enhanced model container in the editor. The entry is hidden unless such a
	/// container is selected, and disabled when editing is not allowed or not allowed in normal
	/// mode.
	/// </summary>
	[GuiOperation("Edit...", ImageName = "mechanical", AllowNestedOperations = true)]
	[ContextMenuEntry(Priority = 4.5f, IsDefault = true)]
	[Visibility(AttributeOptions.Component | AttributeOptions.AnalysisSystem | AttributeOptions.ToplevelSystem)]
	public class EditEnhancedModel : EditModelBase
	{
		protected override DataContainerReference GetContainer(GuiOperationContext context)
		{
			return Addin.GetEnhancedModelContainer(context.View, context.Project);
		}

		protected override string GetStatusMessage()
		{
			return Message.Format("Starting Mechanical...");
		}

		protected override void InvokeCommand(GuiOperationContext context, DataContainerReference dcr)
		{
			// The three flags are passed as true, false, false, the same values EditModel passes
			// for the plain model.
			Melmedex.Simulation.Core.Commands.EditEnhancedModel.InvokeAndWait(context.CommandContext, dcr, true, false, false);
		}

		protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
		{
			if (!ReadOnlyModeHelpers.IsEnhancedModelContainerSelected(guiInformation))
			{
				guiInformation.Visible = false;
				return;
			}
			if (!ReadOnlyModeHelpers.IsEditingAllowedForEnhancedModel(guiInformation))
			{
				guiInformation.Enabled = false;
				return;
			}
			if (!ReadOnlyModeHelpers.AllowEditInNormalModeForEnhancedModel(guiInformation))
			{
				guiInformation.Enabled = false;
			}
		}
	}

	/// <summary>
	/// Same flow as EditEnhancedModel but for the model container, with context-menu priority 4.4
	/// against 4.5.
	/// </summary>
	[Visibility(AttributeOptions.AnalysisSystem | AttributeOptions.ToplevelSystem | AttributeOptions.Component)]
	[ContextMenuEntry(Priority = 4.4f, IsDefault = true)]
	[GuiOperation("Edit...", ImageName = "mechanical", AllowNestedOperations = true)]
	public class EditModel : EditModelBase
	{
		protected override DataContainerReference GetContainer(GuiOperationContext context)
		{
			return Addin.GetModelDataContainer(context.View, context.Project);
		}

		protected override string GetStatusMessage()
		{
			return Message.Format("Starting Mechanical...");
		}

		protected override void InvokeCommand(GuiOperationContext context, DataContainerReference dcr)
		{
			Melmedex.Simulation.Core.Commands.EditModel.InvokeAndWait(context.CommandContext, dcr, true, false, false);
		}

		protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
		{
			if (!ReadOnlyModeHelpers.IsModelContainerSelected(guiInformation))
			{
				guiInformation.Visible = false;
				return;
			}
			if (!ReadOnlyModeHelpers.IsEditingAllowedForModel(guiInformation))
			{
				guiInformation.Enabled = false;
				return;
			}
			if (!ReadOnlyModeHelpers.AllowEditInNormalModeForModel(guiInformation))
			{
				guiInformation.Enabled = false;
			}
		}
	}
}
