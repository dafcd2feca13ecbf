/*
 * Adds GUI behavior for simulation containers on the project schematic and offers one beta
 * context-menu operation to close hidden editors. Load attaches handlers for view coordinate map
 * changes, selection changes and context-menu display, and subscribes a core event handler; Unload
 * detaches the same set. The selection handler registers property translators per container type,
 * and the context-menu handler adds solver entries for design assessment setups from menu data
 * created during Load. Static helpers find the first selected container of a given type string,
 * walk system components, and persist the import dialog's last folder and filter index in the
 * registry. IDefineGui.Load sets a static flag that other code reads through HasInitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Addins;
using Melmedex.UI.Attributes;
using Melmedex.Core.Commands;
using Melmedex.Core.Events;
using Melmedex.Utilities;
using Melmedex.Utilities.Registry;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Views;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Locale;
using Melmedex.ProjectSchematic;
using Melmedex.Addins.Infrastructure.Events;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.Simulation.Core.DataModel.StringConstants;


using Melmedex.UI;

using Melmedex.Addins.Infrastructure.StaticHelpers;

using Melmedex.UI.Interfaces;
using Melmedex.ProjectSchematic.View;

namespace Melmedex.Simulation.GUI
{   
    /// <summary>
    /// Serves as both the add-in lifecycle object (Load and Unload) and the GUI definer
    /// (IDefineGui.Load). Instance fields hold translators that are reused across selection events.
    /// Static fields are shared with other GUI code in this assembly.
    /// </summary>
    public class Addin : AddinBase, IDefineGui
    {
        /// <summary>
        /// Set to true only at the end of IDefineGui.Load, after its registrations and the image
        /// directory. Unload does not reset it, so HasInitialized stays true once set.
        /// </summary>
        static bool _hasInitialized = false;
        internal static bool HasInitialized { get { return _hasInitialized; } }

        /// <summary>
        /// Created and subscribed in Load. Unload relies on it to stop watching framework events
        /// and to unsubscribe the same instance.
        /// </summary>
        static CoreAddinEventHandler _coreAddinEvtHandler;

        /// <summary>
        /// Created lazily on the first component selection. One instance is then registered for
        /// every selected solution container.
        /// </summary>
        private SimulationSolutionSettingsEntityPropertyTranslator propertyTranslator = null;

        /// <summary>
        /// Created lazily the same way and registered for setup containers.
        /// </summary>
        private DesignAssessmentSetupSettingsEntityPropertyTranslator designAssessmentPropertyTranslator = null;

        /// <summary>
        /// Created lazily and registered for model containers.
        /// </summary>
        private ModelEntityPropertyTranslator modelEntityPropertyTranslator = null;
        /// <summary>
        /// Built in Load. The context-menu handler reads its menuItems and BaseName through the
        /// property below.
        /// </summary>
        internal static DesignAssessmentContextMenuData _designAssessmentMenuData=null;
        internal static DesignAssessmentContextMenuData DesignAssessmentContextMenuData { get { return _designAssessmentMenuData; } }
        #region Registry Methods

        /// <summary>
        /// Reads last extension index in the registry.  The default is 0.
        /// </summary>
        /// <returns>Last extension index from registry.</returns>
        internal static int GetLastExtensionIndex(string type)
        {
            // Returned unchanged when the key or value is missing or the text is not an integer.
            // Every exception lands in the empty catch, so a stored "abc" yields 0.
            int ExtensionIndex = 0;

            try
            {
                // Readers open the existing keys, while the setters below create them. A missing
                // key therefore ends in the catch rather than creating anything.
                RegistryKey MechanicalKey = Registry.OpenKey("Mechanical");
                RegistryKey PreviousKey = MechanicalKey.OpenSubKey("LastExtensionIndex");
                string ExtensionIndexString = PreviousKey.GetStringValue(type);
                PreviousKey.Close();
                MechanicalKey.Close();
                // Parsing a null or non-numeric value throws, which the catch turns into the
                // default 0.
                ExtensionIndex = int.Parse(ExtensionIndexString);
            }
            catch (Exception)
            {
            }

            return ExtensionIndex;
        }

        /// <summary>
        /// Sets last extension index in registry.
        /// </summary>
        /// <param name="index">Last extension index to be saved in registry.</param>
        internal static void SetLastExtensionIndex(string type, int index)
        {
            try
            {
                // CreateKey and CreateSubKey let the first save succeed when the keys do not exist
                // yet.
                RegistryKey MechanicalKey = Registry.CreateKey("Mechanical");
                RegistryKey PreviousExtensionKey = MechanicalKey.CreateSubKey("LastExtensionIndex");

                // Stored as text so that GetLastExtensionIndex can parse it back; for example, 2
                // is written as "2".
                PreviousExtensionKey.SetValue(type, index.ToString());

                PreviousExtensionKey.Close();
                MechanicalKey.Close();

                // Persists the change after both keys are closed. Any failure is ignored, so the
                // caller's dialog flow continues.
                Registry.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets last opened folder path in registry.
        /// </summary>
        internal static void SetLastOpenedFolder(string type, string folder)
        {
            try
            {
                // Same pattern as SetLastExtensionIndex, but under the sibling "LastOpenedFolders"
                // subkey, with the type string as the value name.
                RegistryKey MechanicalKey = Registry.CreateKey("Mechanical");
                RegistryKey PreviousKey = MechanicalKey.CreateSubKey("LastOpenedFolders");

                PreviousKey.SetValue(type, folder);

                PreviousKey.Close();
                MechanicalKey.Close();

                Registry.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads last opened folder in the registry.  The default is empty string.
        /// </summary>
        internal static string GetLastOpenedFolder(string type)
        {
            string LastOpenedFolder = "";

            try
            {
                // Any failure, such as a missing key, leaves the initial value in place.
                RegistryKey MechanicalKey = Registry.OpenKey("Mechanical");
                RegistryKey PreviousKey = MechanicalKey.OpenSubKey("LastOpenedFolders");
                LastOpenedFolder = PreviousKey.GetStringValue(type);
                PreviousKey.Close();
                MechanicalKey.Close();
            }
            catch (Exception)
            {
            }

            return LastOpenedFolder;
        }
        #endregion

        #region File Dialog

        /// <summary>
        /// Restores the dialog's start folder and filter index from the values stored under the
        /// import key, shows the dialog, then writes back the chosen file's directory and the
        /// filter index the dialog reports. LastExtensionIndex is reused as the dialog's out
        /// parameter, so the new index replaces the old one. The dialog result is returned whether
        /// or not saving succeeded.
        /// </summary>
        internal static DialogResult ShowOpenFileDialogForImportExternalLoadSelection(UI.Toolkit.Window parent, out string filePath)
        {
            int LastExtensionIndex = GetLastExtensionIndex(StaticGUIStrings.sc_RegistryImportExternalLoadKey);
            string LastOpenedFolder = GetLastOpenedFolder(StaticGUIStrings.sc_RegistryImportExternalLoadKey);

            string filters = StaticGUIStrings.sc_SelectionFilterImportExternalLoadFiles;

            DialogResult Result = FileDialog.ShowOpenDialog(parent, LastOpenedFolder, filters, LastExtensionIndex, out filePath, out LastExtensionIndex);

            try
            {
                // Values are saved only when a path came back. With an empty path the stored
                // folder and index stay as they were.
                if (!string.IsNullOrEmpty(filePath))
                {
                    // For example, a chosen file "D:\loads\case1.csv" stores "D:\loads" as the
                    // next start folder.
                    LastOpenedFolder = System.IO.Path.GetDirectoryName(filePath);

                    SetLastOpenedFolder(StaticGUIStrings.sc_RegistryImportExternalLoadKey, LastOpenedFolder);
                    SetLastExtensionIndex(StaticGUIStrings.sc_RegistryImportExternalLoadKey, LastExtensionIndex);
                }
            }
            catch (Exception ex)
            {
                // Path or registry errors are traced here and are not rethrown to the caller.
                AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
            }

            return Result;
        }

        #endregion
        ///  Helper method for retrieving the SimulationModel Container's data reference
        internal static bool IsSimulationModelContainerSelected(View view, IReadDataModel project)
        {
            // Each wrapper passes one fixed container type string. The match is exact string
            // equality.
            return IsContainerTypeSelected(view, project, "Melmedex.Simulation.Core.Addin:SimulationModel");
        }

        internal static bool IsSimulationEnhancedModelContainerSelected(View view, IReadDataModel project)
        {
            return IsContainerTypeSelected(view, project, "Melmedex.Simulation.Core.Addin:SimulationEnhancedModel");
        }


        internal static bool IsSimulationSetupContainerSelected(View view, IReadDataModel project)
        {
            return IsContainerTypeSelected(view, project, "Melmedex.Simulation.Core.Addin:SimulationSetup");
        }



        /// <summary>
        /// Scans the current selection in order and returns true at the first container whose type
        /// equals containerType. An exception for one reference is traced, and the loop moves on to
        /// the next reference. An empty selection returns false.
        /// </summary>
        internal static bool IsContainerTypeSelected(View view, IReadDataModel project, string containerType)
        {
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == containerType)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first data object in the container that is a T (including subclasses, via
        /// OfType), or null when none is.
        /// </summary>
        internal static T GetDataObject<T>(DataObjectContainer container) where T : DataObject
        {

            return container.GetAllDataObjects().OfType<T>().FirstOrDefault();

        }


        /// <summary>
        /// Helper method for retrieving the Solution Container's data reference
        /// </summary>
        internal static bool IsSimulationSolutionContainerSelected(View view, IReadDataModel project)
        {
            // Repeats the IsContainerTypeSelected loop inline with the solution type string.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationSolution")
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return false;
        }

        ///  Helper method for retrieving the SimulationResults Container's data reference
        internal static bool IsSimulationResultsContainerSelected(View view, IReadDataModel project)
        {
            // Same loop as above, checking for the results container type.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationResults")
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return false;
        }

        ///  Helper method for retrieving the SimulationResults Container's data reference
        internal static DataContainerReference GetResultDataContainer(View view, IReadDataModel project)
        {
            // Returns the reference itself rather than a flag. When several results containers are
            // selected, the first one in selection order wins. Returns null when none is selected.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationResults")
                    {
                        return containerReference;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return null;
        }

        ///  Helper method for retrieving the Solution Container's data reference
        internal static DataContainerReference GetSolutionDataContainer(View view, IReadDataModel project)
        {
            // Same search as GetResultDataContainer, for the solution container type.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationSolution")
                    {
                        return containerReference;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return null;
        }

        ///  Helper method for retrieving the SimulationModel Container's data reference
        internal static DataContainerReference GetModelDataContainer(View view, IReadDataModel project)
        {
            // Same search, for the model container type.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationModel")
                    {
                        return containerReference;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return null;
        }


        internal static DataContainerReference GetEnhancedModelContainer(View view, IReadDataModel project)
        {
            // Same search, for the enhanced model container type.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationEnhancedModel")
                    {
                        return containerReference;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return null;
        }

        internal static DataContainerReference GetSetupDataContainer(View view, IReadDataModel project)
        {
            // Same search, for the setup container type.
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    if (selectedContainerType == "Melmedex.Simulation.Core.Addin:SimulationSetup")
                    {
                        return containerReference;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return null;
        }

        internal static bool IsGeometryContainerSelected(View view, IReadDataModel project)
        {
            // Builds on GetGeometryDataContainer, so lookup errors there are traced and count as
            // "not selected".
            return GetGeometryDataContainer(view, project) != null;
        }

        /// <summary>
        /// Helper method for retrieving the Geometry Container's data reference
        /// </summary>
        internal static DataContainerReference GetGeometryDataContainer(View view, IReadDataModel project)
        {
            UISelection<DataContainerReference> selection = view.GetSelection<DataContainerReference>();
            foreach (DataContainerReference containerReference in selection)
            {
                try
                {
                    string selectedContainerType = project.GetContainerType(containerReference);
                    // This type string carries a different add-in prefix from the simulation
                    // container types above.
                    if (selectedContainerType == "Melmedex.DesignModeler.Core.Addin:Geometry")
                    {
                        return containerReference;
                    }
                }
                catch (Exception ex)
                {
                    AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the "Geometry" entity of the container and asks the core add-in for its latest
        /// geometry. A null or empty result means no file, and the assembly path out value is not
        /// used.
        /// </summary>
        internal static bool IsGeometryFileDefined(IProtectedContext context, DataContainerReference dcr)
        {
            DataSourceHelper dsh = new DataSourceHelper(context);
            var entity = dsh.GetEntity(dcr, "Geometry");
            string assemblyPath;
            if (string.IsNullOrEmpty(Simulation.Core.Addin.GetLatestGeometryFromDesignModeler(context, entity.Container, out assemblyPath)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Helper method retrieving the corresponding cell
        /// </summary>
        /// <param name="cell">current Cell</param>
        /// <param name="type">container type of the cell to find</param>
        /// <returns></returns>
        internal static DataReference GetSiblingCell(IProtectedContext context, DataReference cell, string type)
        {
            // Goes from the cell up to its owning system, then searches that system's components.
            // Returns null when the cell has no system.
            DataReference systemComponentCell = Simulation.Core.Addin.GetSystemFromCell(context, cell);
            if (systemComponentCell != null)
            {
                return GetCellFromSystem(context, systemComponentCell, type);
            }
            return null;
        }

        /// <summary>
        /// Helper method retrieving the corresponding cell using the system
        /// </summary>
        /// <param name="system">current System</param>
        /// <param name="type">container type of the cell to find</param>
        /// <returns></returns>
        internal static DataReference GetCellFromSystem(IProtectedContext context, DataReference system, string type)
        {
            // Reads the system's "Components" list and each component's "DataContainer". It
            // returns the first component whose container type equals type, or null when none
            // matches.
            foreach (var dr in DataModelHelper.GetProperty<IEnumerable<DataReference>>(context, system, "Components"))
            {
                DataContainerReference dcr = DataModelHelper.GetProperty<DataContainerReference>(context, dr, "DataContainer");
                if (context.Project.GetContainerType(dcr) == type)
                {
                    return dr;
                }
            }
            return null;
        }

        /// <summary>
        /// Helper method for validating whether the selected container to perform a 'Refresh Current Target' operation on is in a valid state and therefore allowed to refresh 
        /// or if the target container already has a pending RV update (and therefore should not be allowed to perform a refresh action comprised of updating the pending RV and a solve action)
        /// </summary>
        /// <returns>true if there are pending RV changes awaiting update; false otherwise;</returns>
        internal static bool ParameterValueRefreshPending(IProtectedContext context, DataContainerReference container)
        {
            // Only the ParameterSendNeeded state counts as pending. Every other state, including
            // error states, returns false.
            State containerState = StateHelper.GetCellState(context, container);

            return containerState == State.ParameterSendNeeded;
        }

        public static string GetSystemIcon(GuiInformationContext guiInformation)
        {
            // Uses the first selected component's system properties. All three keys must be
            // present, and only the first value in each list is compared.
            Dictionary<string, List<string>> systemProperties = guiInformation.View.GetSelection<IComponentSelection>().Items[0].GetSystemProperties();
            if (systemProperties.ContainsKey("PhysicsType") && systemProperties.ContainsKey("AnalysisType") && systemProperties.ContainsKey("SolverType"))
            {
                string expectedPhysicsType = systemProperties["PhysicsType"][0];
                string expectedAnalysisType = systemProperties["AnalysisType"][0];
                string expectedSolverType = systemProperties["SolverType"][0];
                // Returns the image of the first system template whose three attributes equal the
                // expected values. For example, a selection with PhysicsType "Structural",
                // AnalysisType "Modal" and SolverType "S1" matches only a template carrying
                // exactly those three strings.
                foreach (var s in guiInformation.QueryContext.Session.TemplateRepository.SystemTemplates)
                {
                    if (s.Attributes.ContainsKey("PhysicsType") && s.Attributes.ContainsKey("AnalysisType") && s.Attributes.ContainsKey("SolverType"))
                    {
                        if (s.Attributes["PhysicsType"].Equals(expectedPhysicsType) && s.Attributes["AnalysisType"].Equals(expectedAnalysisType) && s.Attributes["SolverType"].Equals(expectedSolverType))
                        {
                            return s.Image;
                        }
                    }
                }
            }
            return string.Empty;
        }

        public static string GetAnalysisType(GuiInformationContext guiInformation)
        {
            var selection = guiInformation.View.GetSelection<IComponentSelection>();
            // Guards against an empty selection and a missing key. In both cases it falls through
            // to an empty string.
            if (selection.Count > 0)
            {
                Dictionary<string, List<string>> systemProperties = selection[0].GetSystemProperties();
                if (systemProperties.ContainsKey("AnalysisType"))
                {
                    return systemProperties["AnalysisType"][0];
                }
            }
            return string.Empty;            
        }

        /// <summary>
        /// Verifies whether each of the downstream containers have valid upstream containers that are up-to-date and valid for refresh.
        /// </summary>
        internal static void VerifyUpstreamContainerStatesValidForRefreshForMultipleDownstreamContainers(IProtectedContext context, List<DataContainerReference> downstreamContainers)
        {
            // Checks every downstream container's modified upstream containers in list order. The
            // first failure ends the loop, because the exception is rethrown.
            foreach (var dcr in downstreamContainers)
            {
                var updatedSources = ProjectSchematicHelper.GetModifiedUpstreamContainers(context, dcr);
              
                try
                {
                    RefreshHelper.VerifyUpstreamContainerStatesValidForRefresh(context, updatedSources, null);                    
                }
                catch (Melmedex.Addins.Infrastructure.Exceptions.AddinUserException aue)
                {                    
                    // A user-facing add-in error is rewrapped as a readable failure shown with
                    // Information visibility. Other exception types propagate unchanged.
                    throw new UserReadableFailureException(aue.Message, aue).OverrideVisibility(Melmedex.Core.Messaging.MessageType.Information);                                                     
                }
            }         
        }

        /// <summary>
        /// Loads the translations and subscribes to the framework and core add-in events.
        /// </summary>
        /// <param name="context"> Addin Load Context</param>
        public override void Load(AddinLoadContext context)
        {
            try
            {
                AddinTracing.WriteLineIf(AddinTracing.MessageTracing.Info, "Melmedex.Simulation.GUI: Load Started");
                // Translations load before any handler is attached, so handlers can show localized
                // text.
                TranslationFile.LoadTranslation("Addins/Simulation");
                #region "Register FrameworkEvents"
                Melmedex.Addins.Infrastructure.Events.FrameworkEvents frameworkEvents = Melmedex.Addins.Infrastructure.Events.FrameworkEvents.Instance;
                frameworkEvents.UIEvents.ViewCoordinateMapChanged += UIEvents_ViewCoordinateMapChanged;
                frameworkEvents.UIEvents.SelectionChanged += UIEvents_SelectionChanged;
                frameworkEvents.UIEvents.ContextMenuShown += UIEvents_ContextMenuShown;
                #endregion

                #region "Register CoreAddinEvents"
                // The handler is kept in a static field so that Unload can detach the same
                // instance.
                _coreAddinEvtHandler = new CoreAddinEventHandler();
                // Register to these events from the EventManager.FrameworkInstance    				
                EventManager.FrameworkInstance.Subscribe(_coreAddinEvtHandler);
                #endregion
                // Created after the subscriptions. The context-menu handler reads it through
                // DesignAssessmentContextMenuData.
                _designAssessmentMenuData = new DesignAssessmentContextMenuData();
                AddinTracing.WriteLineIf(AddinTracing.MessageTracing.Info, "Melmedex.Simulation.GUI: Load Finished");
            }
            catch (Exception ex)
            {
                AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
                // Load rethrows after tracing, so the host sees a failed load. Unload, by
                // contrast, only traces.
                throw;
            }
        }

        /// <summary>
        /// Unsubscribes from the events.  
        /// </summary>
        /// <param name="context"> Addin Unload Context</param>
        public override void Unload(AddinUnloadContext context)
        {
            try
            {
                AddinTracing.WriteLineIf(AddinTracing.MessageTracing.Info, "Melmedex.Simulation.GUI: Unload Started");
                Melmedex.Addins.Infrastructure.Events.FrameworkEvents frameworkEvents = Melmedex.Addins.Infrastructure.Events.FrameworkEvents.Instance;
                // Removes exactly the three handlers that Load added.
                frameworkEvents.UIEvents.ViewCoordinateMapChanged -= UIEvents_ViewCoordinateMapChanged;
                frameworkEvents.UIEvents.SelectionChanged -= UIEvents_SelectionChanged;
                frameworkEvents.UIEvents.ContextMenuShown -= UIEvents_ContextMenuShown;
                // Framework watching is stopped before the handler is removed from the event
                // manager.
                _coreAddinEvtHandler.StopWatchingFrameworkEvents();
                // Unsubscribe from the EventManager.FrameworkInstance
                EventManager.FrameworkInstance.Unsubscribe(_coreAddinEvtHandler);
                AddinTracing.WriteLineIf(AddinTracing.MessageTracing.Info, "Melmedex.Simulation.GUI: Unload Finished");
            }
            catch (Exception ex)
            {
                AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, ex.ToString());
            }
        }

        void IDefineGui.Load(GuiDefineContext context)
        {
            // Registers the GUI items found in this assembly.
            context.RegisterAllFromExecutingAssembly();

            // A throwaway MonitorDCSJobSpec instance supplies only the type string. Properties of
            // that type then open OpenMonitorDCSJob when their edit button is clicked.
            Melmedex.UI.PropertyEditActionRegistry.RegisterAction(new Simulation.Core.DataModel.MonitorDCSJobSpec().TypeString,
                                                                typeof(OpenMonitorDCSJob),
                                                                Melmedex.UI.PropertyEditActionRegistry.ActivationMode.ButtonClicked);


            // Images are resolved from the "Images" folder under the add-ins base directory.
            string imageDirectory = System.IO.Path.Combine(PathHelper.AddinsBaseDirectory, "Images");
            context.RegisterImageDirectory(imageDirectory);
            // Set last, so HasInitialized becomes true only after every registration above has
            // completed.
            _hasInitialized = true;
        }

        void UIEvents_ContextMenuShown(object sender, FrameworkEventArgs e)
        {
            UIContextMenuManagerEvent contextMenuEvent = e.EventInformation as UIContextMenuManagerEvent;

            // in case we don't need to process the event.
            if (contextMenuEvent == null)
            {
                return;
            }

            // Only the "Context Menu Shown" event is handled. All other names fall through with no
            // action.
            if (contextMenuEvent.Name == "Context Menu Shown")
            {
                // Proceeds only when exactly one container is selected and it is a simulation
                // setup.
                DataContainerReference dcr = contextMenuEvent.View.GetSingleUISelection<DataContainerReference>();

                if (dcr == null) return;
                if (CurrentContext.AsQueryContext.Project.GetContainerType(dcr) != "Melmedex.Simulation.Core.Addin:SimulationSetup") return;
                DataObjectContainer setupDataObjContainer = CurrentContext.AsQueryContext.Project.GetContainerObject(dcr, SimulationStringConstants.szMagicKey);

                bool isDesignAssessment = false;
                // A setup counts as design assessment only when the solver, physics and analysis
                // type triple matches. The same check appears in IsForDA.
                SystemTypeObject systemobj = GetDataObject<SystemTypeObject>(setupDataObjContainer);
                if (systemobj != null)
                {
                    if (systemobj.SolverType == "MELMEDEX" && systemobj.PhysicsType == "Customizable" && systemobj.AnalysisType == "DesignAssessment")
                        isDesignAssessment = true;
                }
                DataReference designAssessmentSetup;
                if (!isDesignAssessment) return;
                // The read lock is held only while the first settings reference is looked up.
                // SolverTarget is read after the lock is released.
                using (CurrentContext.AsQueryContext.ContainerReadLock(dcr))
                {

                    designAssessmentSetup = CurrentContext.AsQueryContext.Project.GetDataReferencesByType(dcr, "DesignAssessmentSetupSettingsType").TryFirst();

                }
                string targetsolver = DataModelHelper.GetProperty<string>(CurrentContext.AsQueryContext, designAssessmentSetup, "SolverTarget");
                foreach (var menuentry in DesignAssessmentContextMenuData.menuItems)
                {
                    // Only entries whose Validity list contains the current platform name
                    // ("Windows" or "Linux") are added.
                    if (menuentry.Validity.Contains(GetCurrentPlatform()))
                    {
                        // Entries flagged bHasRFL are added without an icon, under the unformatted
                        // base menu name, and run DesignAssessmentContextMenu2.
                        if (menuentry.bHasRFL)
                        {

                            UIManager.Instance.ContextMenuManager.AddDynamicEntity(
                            MenuEntityType.Operation,
                            menuentry.Name,
                            false,
                            null,
                            null,
                            menuentry.Priority,
                            new string[] {
                                                               DesignAssessmentContextMenuData.BaseMenuName,
                }, new DesignAssessmentContextMenu2(menuentry.Name), true, false);
                        }

                        else
                        {
                            string Icon = "uncheck";
                            // Marks the entry that matches the setup's SolverTarget. For example,
                            // if SolverTarget equals this entry's name, it gets "check", and every
                            // other entry gets "uncheck".
                            if (menuentry.Name.Equals(targetsolver)) Icon = "check";
                            UIManager.Instance.ContextMenuManager.AddDynamicEntity(
                        MenuEntityType.Operation,
                        menuentry.Name,
                        false,
                        Icon,
                        null,
                        menuentry.Priority,
                        new string[] {
                                                               Melmedex.Core.Locale.Message.Format(DesignAssessmentContextMenuData.BaseMenuName),
                }, new DesignAssessmentContextMenu(menuentry.Name), true, false);
                        }
                    }

                }
            }
        }

        #region "Event Handling"
        /// <summary>
        /// Updates the cell ID properties when the user changes view coordinates maps.
        /// </summary>
        void UIEvents_ViewCoordinateMapChanged(object sender, FrameworkEventArgs e)
        {
            // Events that are not coordinate map changes are ignored.
            ViewCoordinateMapChangedEvent viewCoordMapEvent = e.EventInformation as ViewCoordinateMapChangedEvent;
            if (viewCoordMapEvent == null)
            {
                return;
            }
            // The as cast yields null when the view is not a project schematic view.
            CellUIDisplayHelper.UpdateCellIdProperties(CurrentContext.AsCommandContext, viewCoordMapEvent.View as ProjectSchematicView, null);
        }
        
        /// <summary>
        /// Handle selection changed event and register entity property translator
        /// </summary>
        void UIEvents_SelectionChanged(object sender, FrameworkEventArgs e)
        {
            UISelectionEvent selectionEvent = e.EventInformation as UISelectionEvent;
            if (selectionEvent == null)
            {
                return;
            }

            // Acts only on the project schematic with exactly one data reference selected, and
            // that reference must be a component.
            if (!(selectionEvent.View is ProjectSchematicView) || selectionEvent.GetSelection<DataReference>().Count != 1)
            {
                return;
            }

            DataReference selectedEntity = selectionEvent.GetSelection<DataReference>()[0];

            if (selectedEntity.Type != "Component")
            {
                return;
            }

            // The component's "DataContainer" property gives the container whose type selects
            // which translator to register.
            var container = DataModelHelper.GetProperty<DataContainerReference>(CurrentContext.AsCommandContext, selectedEntity, "DataContainer");

            // All three translators are created on the first component selection. Each one is
            // registered only when the container type matches.
            if (propertyTranslator == null)
            {
                propertyTranslator = new SimulationSolutionSettingsEntityPropertyTranslator();
            }

            // Each of the three type checks is independent and calls GetContainerType again. At
            // most one can match a given container.
            if (selectionEvent.View.Project.GetContainerType(container) == "Melmedex.Simulation.Core.Addin:SimulationSolution")
            {
                UI.Views.DataReferenceTableModel.RegisterPropertyTranslator(container, propertyTranslator);
            }

            if (designAssessmentPropertyTranslator == null)
                designAssessmentPropertyTranslator = new DesignAssessmentSetupSettingsEntityPropertyTranslator();
            if (selectionEvent.View.Project.GetContainerType(container) == "Melmedex.Simulation.Core.Addin:SimulationSetup")
            {
                UI.Views.DataReferenceTableModel.RegisterPropertyTranslator(container, designAssessmentPropertyTranslator);
            }

            if (modelEntityPropertyTranslator == null)
            {
                modelEntityPropertyTranslator = new ModelEntityPropertyTranslator();
            }

            if (selectionEvent.View.Project.GetContainerType(container) == "Melmedex.Simulation.Core.Addin:SimulationModel")
            {
                UI.Views.DataReferenceTableModel.RegisterPropertyTranslator(container, modelEntityPropertyTranslator);
            }
        }
        #endregion

        /// <summary>
        /// Maps the accessor's name back to a container through the cell ID cache and removes that
        /// entry. Nothing happens when the name is not cached.
        /// </summary>
        internal static void RemoveContainerFromIdCache(ProtectedContainerAccessor pc)
        {
            var container = CellUIDisplayHelper.GetContainerRefForCellID(pc.GetName());
            if (container != null)
            {
                CellUIDisplayHelper.RemoveCellID(container);
            }
        }

        private string GetCurrentPlatform()
        {
            // Any platform other than Win32NT is reported as "Linux", including macOS. The result
            // is matched against each menu entry's Validity list.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return "Linux";
            }
            return "Windows";
        }

        /// <summary>
        /// Returns true only for a design assessment setup settings entity whose container holds a
        /// system object with the design assessment type triple.
        /// </summary>
        private bool IsForDA(IQueryContext context, DataReference entity)
        {
            if (entity.Type=="DesignAssessmentSetupSettingsType")
            {
                var setupObjContainer = context.Project.GetContainerObject(entity.Container, SimulationStringConstants.szMagicKey);
                SystemTypeObject systemobj = GetDataObject<SystemTypeObject>(setupObjContainer);
                if (systemobj != null)
                {
                    if (systemobj.SolverType == "MELMEDEX" && systemobj.PhysicsType == "Customizable" && systemobj.AnalysisType == "DesignAssessment")
                        return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A beta context-menu operation whose visibility attributes restrict it to internal, beta,
    /// opt-out and non-shipped configurations.
    /// </summary>
    [GuiOperation("Close All Hidden Mechanical Editors (Beta)", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 1090.9f)]
    [Visibility(AttributeOptions.MelmedexInternal | AttributeOptions.BetaFeature | AttributeOptions.OptOutBetaFeature | AttributeOptions.NotForShippedConfigurations)]
    public class CloseAllHiddenMechanicalEditors : IGuiOperation, IGuiOperationContainer
    {
        public void Invoke(GuiOperationContext context)
        {
            // Does nothing when no application client is available. The false argument is passed
            // to the client unchanged.
            if (Simulation.Core.Addin.StaticHelper.ApplicationClient != null)
                Simulation.Core.Addin.StaticHelper.ApplicationClient.CloseAllHiddenMechanicalEditors(false);
        }

        public void GuiItemCallBack(GuiInformationContext context)
        {
            // Shown only when the selection contains a system reference and beta options are
            // enabled. Otherwise it is explicitly hidden.
            if (GetFirstMechanicalSystemReference(context.View) != null && OptionsHelper.ShowBetaOptions)
            {
                context.Visible = true;
                return;
            }

            context.Visible = false;
        }

        /// <summary>
        /// Returns the first selected data reference of type "System" with base name "SYS", or null
        /// when there is none.
        /// </summary>
        private static DataReference GetFirstMechanicalSystemReference(UI.Views.View v)
        {
            foreach (var dr in v.GetSelection<DataReference>())
            {
                if (dr.Type == "System" &&
                    dr.BaseName == "SYS")
                {
                    return dr;
                }
            }
            return null;
        }
    }
}
