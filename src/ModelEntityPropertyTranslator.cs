/*
 * Adds a license choice to the property view of ModelComponentProperties entities. The choices are
 * the container's feature names, plus a leading empty option labelled "Use License Preference". A
 * stored license that is not among the options is shown as that empty option. The translator does
 * not handle setting values itself.
 */
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.UI.Views;
using System.Linq;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.DataModel;
using static Melmedex.UI.Views.DataReferenceTableModel;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.UI;
using Melmedex.Core.DataModel;
using Melmedex.Core.Commands.Standard;
using Melmedex.Core;
using Melmedex.Core.Locale;
using Melmedex.Core.DataSpecs;
using System;
using Melmedex.Addins.Infrastructure;

namespace Melmedex.Simulation.GUI
{
    internal class ModelEntityPropertyTranslator : IDataReferencePropertyTranslator
    {
        /// <summary>
        /// Only the license property is reported as available; every other member is left to the
        /// default handling.
        /// </summary>
        public bool IsPropertyAvailable(IQueryContext context, DataReference entity, string memberName, object memberValue)
        {
            return memberName == ModelComponentProperties.LicensePropertyName;
        }

        public PropertyRecord GetPropertyRecord(IQueryContext context, DataReference entity, string fullMemberName, object memberValue, int position)
        {

            // Entities of any other type get no custom record.
            if (entity.Type != "ModelComponentProperties")
            {
                return null;
            }

            if (fullMemberName == ModelComponentProperties.LicensePropertyName)
            {
                var licenseNames = LicenseHelper.GetFeatureNames(context, entity.Container);
                
                var licenses = licenseNames.Keys.ToList();
                var licenseDisplayNames = licenseNames.Values.ToList();

                // The empty option is inserted at index 0 in both lists, so each option still
                // lines up with its label.
                licenses.Insert(0, string.Empty);
                licenseDisplayNames.Insert(0, Message.Format("Use License Preference"));
                OptionSpec licenseData = new OptionSpec()
                {
                    Options = licenses.ToArray(),
                    OptionLabels = licenseDisplayNames.ToArray(),
                    Group = Message.Format("Licenses"),
                    Default = new[] {string.Empty},
                    ShouldTranslateOptionLabels = false
                };
                
                var licenseName = DataModelHelper.GetProperty<string>(context, entity, ModelComponentProperties.LicensePropertyName);
                
                // A stored license that is not among the current features is shown as the empty
                // preference choice rather than as an unknown value.
                if (!licenses.Contains(licenseName))
                {
                    licenseName = string.Empty;
                }

                // The record carries the OptionSpec built above and the current license as its
                // single selected value.
                return new PropertyRecord(entity,
                    licenseData,
                    ModelComponentProperties.LicensePropertyName,
                    new string[] { licenseName }, false, 0);
            }

            return null;
        }

        /// <summary>
        /// Returns false, so value changes are not handled here.
        /// </summary>
        public bool OnPropertyMemberSetValue(IProtectedContext context, DataReference entity, string memberName, string memberValue)
        {
            return false;
        }
    }
}
