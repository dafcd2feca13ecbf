/*
 * Builds the Solution Process group of the simulation solution settings property grid. It offers
 * an UpdateOption dropdown, a SolveProcessSetting field, and read-only SolveManager, Queue,
 * ServerUrl and UserName rows at positions 2 to 5. GetPropertyRecord acts only on
 * "SimulationSolutionSettings" entities whose container is not a design assessment system. The
 * stored UpdateOption value decides whether SolveProcessSetting is read-only text or a list of
 * remote solve handlers. Handler names come from the shared StaticHelper.SolveHandlers and are
 * read under StaticHelper.SolveHandlersLock. IsPropertyAvailable shows rows by name and by
 * SolutionExecutionTarget, and OnPropertyMemberSetValue handles no edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataSpecs;
using static Melmedex.Simulation.Core.Addin;
using Melmedex.Simulation.Core.DataModel.StringConstants;
using Melmedex.UI;
using static Melmedex.UI.Views.DataReferenceTableModel;
using Melmedex.Utilities;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// Simulation SolutionSettings Entity Property Translator - SolutionProcess Property Group
    /// SolveProcessSetting and UpdateOption
    /// SolveManager and ServerUrl
    /// Username and Queue
    /// </summary>
    internal class SimulationSolutionSettingsEntityPropertyTranslator : IDataReferencePropertyTranslator
    {
        /// <summary>
        /// Localized once at construction and reused by every record.
        /// </summary>
        private readonly string solutionProcessGroupLabel;
        private readonly string useApplicationDefaultLabel;
        private readonly string submitToRemoteSolveManagerLabel;
        private readonly string updateOptionLabel;
        private readonly string solveHandlerLabel;
        private readonly string solveManagerLabel;
        private readonly string queueLabel;
        private readonly string serverUrlLabel;
        private readonly string userNameLabel;
        private readonly string useDefaultSolveHandlerLabel;

        /// <summary>
        /// Read once here, so a feature state change after construction is not seen by this
        /// instance.
        /// </summary>
        private readonly bool noPortalSubmission;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimulationSolutionSettingsEntityPropertyTranslator"/>.
        /// </summary>
        public SimulationSolutionSettingsEntityPropertyTranslator()
        {
            solutionProcessGroupLabel = Locale.Message.Format("Solution Process");
            useApplicationDefaultLabel = Locale.Message.Format("Use application default");
            submitToRemoteSolveManagerLabel = Locale.Message.Format("Submit to Remote Solve Manager");
            updateOptionLabel = Locale.Message.Format("Update Option");
            solveHandlerLabel = Locale.Message.Format("Solve Process Setting");
            solveManagerLabel = Locale.Message.Format("Solve Manager");
            queueLabel = Locale.Message.Format("Queue");
            serverUrlLabel = Locale.Message.Format("Server Url");
            userNameLabel = Locale.Message.Format("Username");
            useDefaultSolveHandlerLabel = Locale.Message.Format("Use default solve handler");

            noPortalSubmission = Utilities.Features.Current.GetFeatureState("Framework.NoPortalSubmission").IsEnabled;
        }

        /// <summary>
        /// Return record override for custom property values provides translation of raw property data into a supported externalized type and the specs that describe the data.
        /// </summary>
        /// <param name="context">Query context<see cref="IQueryContext"/></param>
        /// <param name="entity">data reference base value<see cref="DataReference"/></param>
        /// <param name="memberName">Property name of data reference<see cref="string"/></param>
        /// <param name="memberValue">Property value of data reference<see cref="object"/></param>
        /// <param name="position">Position value of entity property<see cref="int"/></param>
        /// <returns>A record object for custom property member value for IDataReferencePropertyTranslator<see cref="PropertyRecord"/></returns>
        public PropertyRecord GetPropertyRecord(IQueryContext context, DataReference entity, string memberName, object memberValue, int position)
        {
            // Design assessment systems are excluded. Any other entity type or member name reaches
            // the final return of null.
            if (!IsForDA(context, entity) && entity.Type == "SimulationSolutionSettings")
            {
                if (memberName == "UpdateOption")
                {
                    // Options hold the stored English values and OptionLabels the localized text
                    // at the same index. The saved value stays language-neutral while the grid
                    // shows the translation.
                    OptionSpec option;
                    if (noPortalSubmission)
                    {
                        option = new OptionSpec
                        {
                            Options = new string[] { "Use application default", "Submit to Remote Solve Manager" },
                            OptionLabels = new string[] { useApplicationDefaultLabel, submitToRemoteSolveManagerLabel },
                            OptionFeatureFlags = new string[2],
                            Default = new string[] { string.Empty },
                            Group = solutionProcessGroupLabel,
                            Label = updateOptionLabel
                        };
                    }
                    else
                    {
                        // OptionFeatureFlags has one entry per option, left null. Default is an
                        // empty string rather than one of the options.
                        option = new OptionSpec
                        {
                            Options = new string[] { "Use application default", "Submit to Remote Solve Manager" },
                            OptionLabels = new string[] { useApplicationDefaultLabel, submitToRemoteSolveManagerLabel },
                            OptionFeatureFlags = new string[2],
                            Default = new string[] { string.Empty },
                            Group = solutionProcessGroupLabel,
                            Label = updateOptionLabel
                        };
                    }


                    // The stored value is passed as the current selection. A value outside Options
                    // is passed through unchanged.
                    string stringValue = DataModelHelper.GetProperty<string>(context, entity, "UpdateOption");

                    return new PropertyRecord(entity, option, "UpdateOption", new string[] { stringValue });
                }
                if (memberName == "SolveProcessSetting")
                {
                    // Under the application default, the row becomes read-only text naming the
                    // default handler. If none is set (null or empty), it shows the localized "Use
                    // default solve handler" instead.
                    if (DataModelHelper.GetProperty<string>(context, entity, "UpdateOption") == "Use application default")
                    {
                        var specString = new StringSpec
                        {
                            Access = SpecAccess.ReadOnly,
                            Group = solutionProcessGroupLabel,
                            Label = solveHandlerLabel
                        };

                        string defaultSolveHandlerName = null;
                        // The shared handler collection is read only while holding its lock.
                        lock (StaticHelper.SolveHandlersLock)
                            defaultSolveHandlerName = StaticHelper.SolveHandlers.DefaultSolveHandlerName;
                        if (string.IsNullOrEmpty(defaultSolveHandlerName))
                            defaultSolveHandlerName = useDefaultSolveHandlerLabel;
                        return new PropertyRecord(entity, specString, "SolveProcessSetting", defaultSolveHandlerName, position: 1);
                    }

                    // The whole spec is built under the lock so the handler list cannot change
                    // between counting and copying.
                    lock (StaticHelper.SolveHandlersLock)
                    {
                        var spec = new OptionSpec();

                        // Only "Submit to Remote Solve Manager" fills Options and OptionLabels
                        // here. Any other value leaves them as the new OptionSpec has them.
                        switch (DataModelHelper.GetProperty<string>(context, entity, "UpdateOption"))
                        {
                            case "Submit to Remote Solve Manager":
                                var applicableEnum = StaticHelper.SolveHandlers.RemoteSolveManagerSolveHandlerNames;
                                if (applicableEnum != null)
                                {
                                    // An existing IList is reused, and any other sequence is
                                    // copied once with ToList, so the count and the loop below see
                                    // the same items.
                                    var applicableList = applicableEnum as IList<string> ?? applicableEnum.ToList();

                                    var count = ListOperations.Count(applicableList);
                                    // Values and labels are the same handler names, sized to the
                                    // list count.
                                    var options = new string[count];
                                    var optionDisplays = new string[count];

                                    var cnt = 0;

                                    foreach (var solvehandler in applicableList)
                                    {
                                        options[cnt] = solvehandler;
                                        optionDisplays[cnt] = solvehandler;
                                        cnt++;
                                    }

                                    spec.Options = options;
                                    spec.OptionLabels = optionDisplays;
                                }

                                break;
                        }

                        string assignedsolvehandler = DataModelHelper.GetProperty<string>(context, entity, "SolveProcessSetting");
                        // A stored handler missing from the list is appended so the current value
                        // stays selectable. For example, Options {"A","B"} with stored "C" becomes
                        // {"A","B","C"}. Each array is checked and extended separately.
                        if (!string.IsNullOrEmpty(assignedsolvehandler))
                        {
                            if (!spec.Options.Contains(assignedsolvehandler))
                                spec.Options = spec.Options.Append(assignedsolvehandler).ToArray();

                            if (!spec.OptionLabels.Contains(assignedsolvehandler))
                                spec.OptionLabels = spec.OptionLabels.Append(assignedsolvehandler).ToArray();
                        }
                        spec.Group = solutionProcessGroupLabel;
                        spec.Label = solveHandlerLabel;
                        // The stored handler, which may be null or empty, is passed as the
                        // selected value.
                        return new PropertyRecord(entity, spec, "SolveProcessSetting", new string[] { assignedsolvehandler }, position: 1);

                    }
                }
                if (memberName == "SolveManager")
                {
                    // Every UpdateOption value produces the same solveManagerLabel.
                    var updateOption = DataModelHelper.GetProperty<string>(context, entity, "UpdateOption");
                    string label;
                    switch (updateOption)
                    {
                        case "Use application default":
                            lock (StaticHelper.SolveHandlersLock)
                                label = solveManagerLabel;
                            break;
                        default:
                            label = solveManagerLabel;
                            break;
                    }

                    var specString = new StringSpec
                    {
                        Access = SpecAccess.ReadOnly,
                        Group = solutionProcessGroupLabel,
                        Label = label
                    };

                    // The stored value is shown read-only, since OnPropertyMemberSetValue accepts
                    // no edits.
                    var stringValue = DataModelHelper.GetProperty<string>(context, entity, "SolveManager");

                    return new PropertyRecord(entity, specString, "SolveManager", stringValue, position: 2);
                }
                if (memberName == "Queue")
                {
                    // The Queue row is shown only when IsPropertyAvailable sees execution target
                    // "RSM".
                    var specString = new StringSpec
                    {
                        Access = SpecAccess.ReadOnly,
                        Group = solutionProcessGroupLabel,
                        Label = queueLabel
                    };

                    var stringValue = DataModelHelper.GetProperty<string>(context, entity, "Queue");

                    return new PropertyRecord(entity, specString, "Queue", stringValue, position: 3);
                }
                if (memberName == "ServerUrl")
                {
                    // The ServerUrl and UserName rows are gated by execution target "DCS" in
                    // IsPropertyAvailable.
                    var specString = new StringSpec
                    {
                        Access = SpecAccess.ReadOnly,
                        Group = solutionProcessGroupLabel,
                        Label = serverUrlLabel
                    };

                    var stringValue = DataModelHelper.GetProperty<string>(context, entity, "ServerUrl");

                    return new PropertyRecord(entity, specString, "ServerUrl", stringValue, position: 4);
                }
                if (memberName == "UserName")
                {
                    var specString = new StringSpec
                    {
                        Access = SpecAccess.ReadOnly,
                        Group = solutionProcessGroupLabel,
                        Label = userNameLabel
                    };

                    var stringValue = DataModelHelper.GetProperty<string>(context, entity, "UserName");

                    return new PropertyRecord(entity, specString, "UserName", stringValue, position: 5);
                }
            }

            // Returned for non-matching entities, design assessment systems and member names not
            // handled above.
            return null;
        }

        /// <summary>
        /// Return true if it is applicable.
        /// </summary>
        /// <param name="context">Query context<see cref="IQueryContext"/></param>
        /// <param name="entity">data reference base value<see cref="DataReference"/></param>
        /// <param name="memberName">Property name of data reference<see cref="string"/></param>
        /// <param name="memberValue">Property value of data reference<see cref="object"/></param>
        /// <returns>Whether the specified property is legal within the given context for IDataReferencePropertyTranslator<see cref="bool"/></returns>
        public bool IsPropertyAvailable(IQueryContext context, DataReference entity, string memberName, object memberValue)
        {
            // These three names are available for any entity regardless of the execution target.
            if (memberName == "SolveProcessSetting" || memberName == "UpdateOption" || memberName == "SolveManager")
            {
                return true;
            }

            // For example, "DCS" exposes ServerUrl and UserName, "RSM" exposes Queue, and an empty
            // or other value exposes none of the three.
            var executiontarget = DataModelHelper.GetProperty<string>(context, entity, "SolutionExecutionTarget");
            if (!string.IsNullOrEmpty(executiontarget) && executiontarget == "DCS")
            {
                if (memberName == "ServerUrl" || memberName == "UserName")
                {
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(executiontarget) && executiontarget == "RSM")
            {
                if (memberName == "Queue")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Set property value
        /// </summary>
        /// <param name="context">Query context<see cref="IProtectedContext"/></param>
        /// <param name="entity">data reference base value<see cref="DataReference"/></param>
        /// <param name="memberName">Property name of data reference<see cref="string"/></param>
        /// <param name="memberValue">Property value of data reference<see cref="string"/></param>
        /// <returns>Whether the set property value is successful for IDataReferencePropertyTranslator<see cref="bool"/></returns>
        public bool OnPropertyMemberSetValue(IProtectedContext context, DataReference entity, string memberName, string memberValue)
        {
           
            // Returning false for every member means no edit is handled by this translator.
            return false;
        }

        /// <summary>
        /// Determine whether it is the DA data.
        /// </summary>
        /// <param name="context">Query context<see cref="IQueryContext"/></param>
        /// <param name="entity">data reference base value<see cref="DataReference"/></param>
        /// <returns>Whether it is the DA simulation behavior<see cref="bool"/></returns>
        private bool IsForDA(IQueryContext context, DataReference entity)
        {
            // Looks up the system type object stored on the entity's container under the
            // string-constant key.
            var simulationBehavior = Melmedex.Simulation.Core.Addin.GetDataObject<Melmedex.Simulation.Core.DataModel.SystemTypeObject>(context.Project.GetContainerObject(entity.Container, SimulationStringConstants.szMagicKey));

            // A missing object or any mismatch in solver, physics or analysis type returns false.
            if (simulationBehavior != null && simulationBehavior.SolverType == "MELMEDEX" && simulationBehavior.PhysicsType == "Customizable" && simulationBehavior.AnalysisType == "DesignAssessment")
            {
                return true;
            }

            return false;
        }
    }
}
