/*
 * Reacts to framework and infrastructure events for simulation systems. The constructor subscribes
 * to container-deleted events, which drop containers from the add-in's id cache, and to
 * entities-created events, which apply a default design assessment attribute file.
 * StopWatchingFrameworkEvents undoes both subscriptions. Receive dispatches other events by name
 * or topic: Solve updates results cells whose setup matches a listed environment id,
 * ForceTableModelUpdate refreshes the table model, AfterAcquire registers property entities for
 * results and solution containers, and downstream add and remove events create or remove output
 * objects chosen from the source system's type. IsMatch decides which event names the filter
 * accepts.
 */
using System;
using System.Collections.Generic;
using Melmedex.Addins.Infrastructure.Events;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.UI;
using Melmedex.UI.Views;

namespace Melmedex.Simulation.GUI
{
	internal class CoreAddinEventHandler : IEventObserver, IEventFilter
	{
		/// <summary>
		/// FrameworkEvents.Instance keeps a reference to this handler until
		/// StopWatchingFrameworkEvents removes both handlers.
		/// </summary>
		public CoreAddinEventHandler()
		{
			FrameworkEvents instance = FrameworkEvents.Instance;
			instance.ContainerDeleted += this.frameworkEvents_ContainerDeleted;
			instance.EntitiesCreated += this.frameworkEvents_EntitiesCreated;
		}

		/// <summary>
		/// Removes the handlers added in the constructor, so an unloaded add-in no longer runs them.
		/// </summary>
		internal void StopWatchingFrameworkEvents()
		{
			FrameworkEvents instance = FrameworkEvents.Instance;
			instance.ContainerDeleted -= this.frameworkEvents_ContainerDeleted;
			instance.EntitiesCreated -= this.frameworkEvents_EntitiesCreated;
		}

		/// <summary>
		/// Applies the default design assessment attribute file when a settings entity is created
		/// inside a SimulationSetup container whose system is the MELMEDEX / Customizable /
		/// DesignAssessment combination.
		/// </summary>
		private void frameworkEvents_EntitiesCreated(object sender, FrameworkEventArgs e)
		{
			IFullContext fullContext = e.EventInformation.GetData("CommandContext") as IFullContext;
			DataContainerReference dataContainerReference = e.EventInformation.GetData("Container") as DataContainerReference;
			if (fullContext.Project.GetContainerType(dataContainerReference) != "Melmedex.Simulation.Core.Addin:SimulationSetup")
			{
				return;
			}
			SystemTypeObject systemType = Addin.GetDataObject<SystemTypeObject>(fullContext.Project.GetContainerObject(dataContainerReference, StringConstants.SimulationStringConstants.szMagicKey));
			if (systemType == null || systemType.SolverType != "MELMEDEX" || systemType.PhysicsType != "Customizable" || systemType.AnalysisType != "DesignAssessment")
			{
				return;
			}
			foreach (DataReference dataReference in (e.EventInformation.GetData("Entities") as DataReferenceSet))
			{
				if (dataReference.Type == "DesignAssessmentSetupSettingsType")
				{
					SetupDesignAssessmentHelper setupDesignAssessmentHelper = new SetupDesignAssessmentHelper();
					// attributeFile starts as the default directory string, and the first menu
					// entry flagged bDefaultItem decides the final path. A bare name such as
					// x.xml, with no directory part, is appended directly to that string with no
					// separator added here. An entry that has a directory part replaces the
					// string.
					string attributeFile = setupDesignAssessmentHelper.GetDefaultAttribFileDirectory();
					foreach (DesignAssessmentContextMenuData.MenuEntry menuEntry in Addin.DesignAssessmentContextMenuData.menuItems)
					{
						if (menuEntry.bDefaultItem)
						{
							if (System.IO.Path.GetDirectoryName(menuEntry.File) == string.Empty)
							{
								attributeFile += menuEntry.File;
							}
							else
							{
								attributeFile = menuEntry.File;
							}
							setupDesignAssessmentHelper.ProcessSelectedFile(fullContext, dataContainerReference, attributeFile);
							// Only the first default entry is applied, once for each matching
							// settings entity in the event.
							break;
						}
					}
				}
			}
		}

		private void frameworkEvents_ContainerDeleted(object sender, FrameworkEventArgs e)
		{
			// The Container data is cast with as, so data of any other type reaches
			// RemoveContainerFromIdCache as null.
			Addin.RemoveContainerFromIdCache(e.EventInformation.GetData("Container") as ProtectedContainerAccessor);
		}

		public void Receive(IEvent eventInfo)
		{
			if (eventInfo.Name.Equals("Solve"))
			{
				IFullContext context = eventInfo.GetData("CommandContext") as IFullContext;
				string handlerName = eventInfo.GetData("SolveHandlerName") as string;
				List<int> environmentIds = eventInfo.GetData("EnvironmentIds") as List<int>;
				// Environments are solved one after another in list order, and a Solve event never
				// reaches the checks below.
				foreach (int environmentId in environmentIds)
				{
					this.SolveEnvironment(context, environmentId, handlerName);
				}
				return;
			}
			if (eventInfo.Name.Equals("ForceTableModelUpdate"))
			{
				this.ForceTableModelUpdate();
				return;
			}
			// This branch runs only in an interactive session. It asks the
			// Mechanical.GetSystemType command for the container's property entities through the
			// Output argument. Only entities the table model does not already have properties for
			// are added, and each is also recorded in RefreshIssueEventHandler's
			// AdditionalDataReferences.
			if (eventInfo.Topic == "AfterAcquire" && eventInfo.Name == "AfterAcquire" && eventInfo.Source == "Infrastructure")
			{
				if (!UIManager.IsRunningInteractively)
				{
					return;
				}
				DataContainerReference dataContainerReference = eventInfo.GetData("Container") as DataContainerReference;
				if (dataContainerReference != null && (dataContainerReference.Type == "Melmedex.Simulation.Core.Addin:SimulationResults" || dataContainerReference.Type == "Melmedex.Simulation.Core.Addin:SimulationSolution"))
				{
					Melmedex.Core.Commands.CommandManager.ArgDictionary argDictionary = new Melmedex.Core.Commands.CommandManager.ArgDictionary();
					argDictionary.Add("Container", dataContainerReference);
					Output<DataReferenceSet> output = new Output<DataReferenceSet>();
					argDictionary.Add("PropertiesEntities", output);
					CurrentContext.AsQueryContext.InvokeWithValidArgs("Mechanical.GetSystemType", argDictionary);
					DataReferenceSet dataReferenceSet = output.Get();
					if (dataReferenceSet != null)
					{
						foreach (DataReference dataReference in dataReferenceSet)
						{
							if (!DataReferenceTableModel.Instance.HasProperties(dataReference))
							{
								RefreshIssueEventHandler.GetInstance().AdditionalDataReferences.Add(dataReference);
								DataReferenceTableModel.Instance.AddProperties(dataReference);
							}
						}
						return;
					}
				}
			}
			else if (eventInfo.Topic == "DownstreamContainerAdded" && eventInfo.Name == "DownstreamContainerAdded" && eventInfo.Source == "Infrastructure")
			{
				// Classifies the source system by its analysis, physics and solver types. Static
				// or transient structural and both explicit solvers count as structural; modal
				// structural, modal multiphysics and buckling count as harmonic; rigid body
				// dynamics is passed separately. CreateObjectsForDownstream then works from the
				// source container's data object and the new downstream container.
				DataContainerReference sourceContainer = eventInfo.GetData("Container") as DataContainerReference;
				DataContainerReference downstreamDCR = eventInfo.GetData("DownstreamContainer") as DataContainerReference;
				SystemTypeObject systemType = Simulation.Core.Addin.GetSystemType(CurrentContext.AsQueryContext, sourceContainer);
				string analysisType = systemType.AnalysisType;
				string physicsType = systemType.PhysicsType;
				string solverType = systemType.SolverType;
				bool isStaticStructural = SimulationSolutionOutputProviderHelper.IsStaticStructuralMelmedex(analysisType, physicsType, solverType);
				bool isTransientStructural = SimulationSolutionOutputProviderHelper.IsTransientStructuralMelmedex(analysisType, physicsType, solverType);
				bool isExplicitAutodyn = SimulationSolutionOutputProviderHelper.IsExplicitStructuralAutodyn(analysisType, physicsType, solverType);
				bool isModalStructural = SimulationSolutionOutputProviderHelper.IsModalStructuralMelmedex(analysisType, physicsType, solverType);
				bool isModalMultiphysics = SimulationSolutionOutputProviderHelper.IsModalMultiphysicsMelmedex(analysisType, physicsType, solverType);
				bool isBuckling = SimulationSolutionOutputProviderHelper.IsBucklingStructuralMelmedex(analysisType, physicsType, solverType);
				bool isRigidBodyDynamics = SimulationSolutionOutputProviderHelper.IsRigidBodyDynamics(analysisType, physicsType, solverType);
				bool isExplicitLsdyna = SimulationSolutionOutputProviderHelper.IsExplicitStructuralLsdyna(analysisType, physicsType, solverType);
				bool isStructural = isStaticStructural || isTransientStructural || isExplicitAutodyn || isExplicitLsdyna;
				bool isHarmonic = isModalStructural || isModalMultiphysics || isBuckling;
				DataObjectContainer originatorObject = CurrentContext.AsQueryContext.Project.GetContainerObject(sourceContainer, StringConstants.SimulationStringConstants.szMagicKey);
				SimulationSolutionOutputProviderHelper.CreateObjectsForDownstream(CurrentContext.AsWriteContext, originatorObject, isStructural, isHarmonic, isRigidBodyDynamics, downstreamDCR);
				return;
			}
			else if (eventInfo.Topic == "DownstreamContainerRemoved" && eventInfo.Name == "DownstreamContainerRemoved" && eventInfo.Source == "Infrastructure")
			{
				// Uses the same classification as the added-container branch, but removes the
				// objects made for the downstream container instead of creating them.
				DataContainerReference container = eventInfo.GetData("Container") as DataContainerReference;
				DataContainerReference dcr = eventInfo.GetData("DownstreamContainer") as DataContainerReference;
				SystemTypeObject systemType = Simulation.Core.Addin.GetSystemType(CurrentContext.AsQueryContext, container);
				string analysisType = systemType.AnalysisType;
				string physicsType = systemType.PhysicsType;
				string solverType = systemType.SolverType;
				bool isStaticStructural = SimulationSolutionOutputProviderHelper.IsStaticStructuralMelmedex(analysisType, physicsType, solverType);
				bool isTransientStructural = SimulationSolutionOutputProviderHelper.IsTransientStructuralMelmedex(analysisType, physicsType, solverType);
				bool isExplicitAutodyn = SimulationSolutionOutputProviderHelper.IsExplicitStructuralAutodyn(analysisType, physicsType, solverType);
				bool isModalStructural = SimulationSolutionOutputProviderHelper.IsModalStructuralMelmedex(analysisType, physicsType, solverType);
				bool isModalMultiphysics = SimulationSolutionOutputProviderHelper.IsModalMultiphysicsMelmedex(analysisType, physicsType, solverType);
				bool isBuckling = SimulationSolutionOutputProviderHelper.IsBucklingStructuralMelmedex(analysisType, physicsType, solverType);
				bool isRigidBodyDynamics = SimulationSolutionOutputProviderHelper.IsRigidBodyDynamics(analysisType, physicsType, solverType);
				bool isExplicitLsdyna = SimulationSolutionOutputProviderHelper.IsExplicitStructuralLsdyna(analysisType, physicsType, solverType);
				bool isStructural = isStaticStructural || isTransientStructural || isExplicitAutodyn || isExplicitLsdyna;
				bool isHarmonic = isModalStructural || isModalMultiphysics || isBuckling;
				DataObjectContainer originatorObject = CurrentContext.AsQueryContext.Project.GetContainerObject(container, StringConstants.SimulationStringConstants.szMagicKey);
				SimulationSolutionOutputProviderHelper.RemoveObjectsForDownstream(CurrentContext.AsWriteContext, originatorObject, isStructural, isHarmonic, isRigidBodyDynamics, dcr);
			}
		}

		/// <summary>
		/// Scans every SimulationResults reference in every results container, building a new
		/// DataSourceHelper for each one. When the setup entity's EnvironmentId equals
		/// environmentId, it stores the handler name on the entity first and then updates the
		/// schematic cell, so the update runs after the name is set.
		/// </summary>
		private void SolveEnvironment(IFullContext context, int environmentId, string solveHandlerName)
		{
			foreach (DataContainerReference dataContainerReference in context.Project.GetContainersByType("Melmedex.Simulation.Core.Addin:SimulationResults"))
			{
				foreach (DataReference dataReference in ProjectSchematicHelper.GetDataReferencesByType(context, dataContainerReference, "SimulationResults"))
				{
					DataSourceHelper dataSourceHelper = new DataSourceHelper(context);
					DataReference entity = dataSourceHelper.GetEntity(dataReference.Container, dataSourceHelper.GetSimulationSetupEntityType(dataReference.Container));
					if (DataModelHelper.GetProperty<int>(context, entity, "EnvironmentId") == environmentId)
					{
						DataModelHelper.SetProperty<string>(context, entity, "SolveHandlerName", solveHandlerName);
						DataReference projectSchematicCell = ProjectSchematicHelper.GetProjectSchematicCell(context, dataReference.Container);
						UpdateComponentCommand.InvokeAndWait(context, projectSchematicCell, true, null);
					}
				}
			}
		}

		private void ForceTableModelUpdate()
		{
			// Does nothing when not running interactively.
			if (UIManager.IsRunningInteractively)
			{
				DataReferenceTableModel.Instance.NotifyObservers(ViewModelEvent.UPDATE);
			}
		}

		public bool IsMatch(IEvent eventInfo)
		{
			// Matches on the event name alone. Receive has no branch keyed on
			// FileSaveProjectSelected, and its other branches test Topic and Source rather than
			// these names.
			return eventInfo.Name.Equals("FileSaveProjectSelected") || eventInfo.Name.Equals("Solve") || eventInfo.Name.Equals("ForceTableModelUpdate");
		}
	}
}
