/*
 * Holds shared strings: two file-dialog filters in "description|pattern" form and a registry key
 * name.
 */
namespace Melmedex.Simulation.GUI
{
    class StaticGUIStrings
    {
        internal static string sc_SelectionFilterImportExternalLoadFiles = "All files (*.*)|*.*";
        internal static string sc_SelectionFilterDesignAssessmentDefinitionFiles = "Definition Files (*.xml)|*.xml";
        internal static string sc_RegistryImportExternalLoadKey = "ImportExternalLoad";
    }
}
