/*
 * Turns the design assessment setup settings entity's SolverTarget and UserAttributeFile
 * properties into property-grid records and handles edits to them. GetPropertyRecord builds a
 * dropdown from the shared context-menu entries that are valid for the current operating system,
 * adds a final "User Defined" choice, and shows the user file name read-only only while that
 * choice is active. OnPropertyMemberSetValue marks the choice in the shared menu data and resolves
 * an attribute XML path, either from the menu entry or from a file dialog. It passes that path to
 * SetupDesignAssessmentHelper and then writes SolverTarget. Both methods act only when IsForDA
 * accepts the entity.
 */
using System;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.FileManagement;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.Simulation.Core.DataModel.StringConstants;
using Melmedex.UI;
using Melmedex.UI.Toolkit;
using static Melmedex.UI.Views.DataReferenceTableModel;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands.Standard;

namespace Melmedex.Simulation.GUI
{
  internal class DesignAssessmentSetupSettingsEntityPropertyTranslator : IDataReferencePropertyTranslator
  {
    /// <summary>
    /// Localized once in the constructor and reused by every record built afterwards.
    /// </summary>
    string setupSolverTargetGroupLabel;
    string solverTargetLabel;
    string userFileNameLabel;

    public DesignAssessmentSetupSettingsEntityPropertyTranslator()
    {
      setupSolverTargetGroupLabel = Locale.Message.Format("Design Assessment Settings");
      solverTargetLabel = Locale.Message.Format("Assessment Type");
      userFileNameLabel = Locale.Message.Format("User Attribute File");
    }

    #region IDataReferencePropertyTranslator Members

    public PropertyRecord GetPropertyRecord(IQueryContext context, DataReference entity, string memberName, object memberValue, int position)
    {
      // Entities that fail this check fall through to the final return of null.
      if (IsForDA(context, entity))
      {
        if (memberName == "SolverTarget")
        {
          DesignAssessmentContextMenuData data = Addin.DesignAssessmentContextMenuData;

          //if previously no selection was made, pick the item marked as default.
          string selection = DataModelHelper.GetProperty<string>(context, entity, "SolverTarget");
          // The stored value "UserDefined" is mapped to the display string so that it matches the
          // last entry of the options array.
          if (selection.Equals("UserDefined")) selection = "User Defined";

          OptionSpec option = new OptionSpec();
          // One slot for each platform-valid entry plus one for "User Defined". The loop below
          // fills exactly the first slots only if ValidForPlatformCount counts the same entries
          // that pass the Validity test. For example, 3 entries with 2 valid on Windows give
          // length 3: indexes 0 and 1 come from the loop and index 2 holds "User Defined".
          string[] options = new string[data.ValidForPlatformCount(GetCurrentPlatform()) + 1]; //+1 for User Defined

          int i = 0;
          foreach (DesignAssessmentContextMenuData.MenuEntry item in data.menuItems)
          {
            //check if the menu time should be included for the current platform
            if (item.Validity.Contains(GetCurrentPlatform()))
            {
              options[i] = item.Name;
              i++;
            }
          }
          // After the loop, i equals the number of valid entries, which is the index of the
          // reserved final slot.
          options[i] = "User Defined";
          option.Options = options;
          // The raw names serve as both values and labels, so the grid shows them untranslated.
          option.OptionLabels = options;

          //default is used only if not previously selected
          if (selection == "")
          {
            // This scans all entries, not just the platform-valid ones. With no break, the last
            // entry flagged as default wins.
            foreach (DesignAssessmentContextMenuData.MenuEntry item in data.menuItems)
            {
              if (item.bDefaultItem)
                selection = item.Name;
            }
          }
          option.Default = new string[] { selection };
          option.Group = setupSolverTargetGroupLabel;
          option.Label = solverTargetLabel;

          // The same selection is used both as the spec default and as the current value.
          return new PropertyRecord(entity, option, "SolverTarget", new string[] { selection });
        }
        else if (memberName == "UserAttributeFile")
        {
          //the attribute files (for predefined and user defined types are:
          //SolverTarget = "predefinedType" -> UserAttributeFile = "" 
          //SolverTarget = "UserDefined" -> UserAttributeFile = "filename.xml"
          string selection = DataModelHelper.GetProperty<string>(context, entity, "SolverTarget");
          string userFile = DataModelHelper.GetProperty<string>(context, entity, "UserAttributeFile");

          // Both spellings are accepted because the setter stores "User Defined" while older data
          // may hold "UserDefined".
          if (selection.Equals("UserDefined") || selection.Equals("User Defined"))
          {
            StringSpec userFileSpec = new StringSpec() { Access = SpecAccess.ReadOnly, Group = setupSolverTargetGroupLabel, Label = userFileNameLabel };
            // The row is read-only, so edits reach OnPropertyMemberSetValue and are ignored there.
            return new PropertyRecord(entity, userFileSpec, "UserAttributeFile", userFile, position: 1);
          }
          else
          {
            //userfiles should be hidden, when design assessment type is preselected and NOT user defined 
            return null;
           
          }          
        }
      }
      return null;
    }

    /// <summary>
    /// Decided by member name alone for any entity. GetPropertyRecord can still return null for
    /// these names.
    /// </summary>
    public bool IsPropertyAvailable(IQueryContext context, DataReference entity, string memberName, object memberValue)
    {     
      if (memberName == "SolverTarget")
        return true;

      if (memberName == "UserAttributeFile")
        return true;

      return false;
    }

    public bool OnPropertyMemberSetValue(IProtectedContext context, DataReference entity, string memberName, string memberValue)
    {
      if (IsForDA(context, entity))
      {
        if (memberName == "SolverTarget")
        {
          // The checked item is updated before any file work, so it changes even if the dialog is
          // cancelled later.
          Addin.DesignAssessmentContextMenuData.UpdateCheckedItem(memberValue);

          SetupDesignAssessmentHelper process = new SetupDesignAssessmentHelper();
          string attributeFileToProcess; //fullpath

          // Any value other than "User Defined" is treated as a menu entry name and looked up as
          // one.
          if (memberValue != "User Defined") //default or already selected predefined DA type
          {
            //get the xml file 
            DesignAssessmentContextMenuData.MenuEntry menu = Addin.DesignAssessmentContextMenuData.GetEntryByName(memberValue);

            //build the path to the file
            if (System.IO.Path.GetDirectoryName(menu.File) == string.Empty)
            {
              attributeFileToProcess = process.GetDefaultAttribFileDirectory(); //adds program Data path if file is not full path
              attributeFileToProcess +=  menu.File;
            }
            else
            {
              attributeFileToProcess = menu.File;
            }            
          }
          else //Open File Browser for user file
          {
            // The dialog starts in the directory last used under this key.
            string inDir = RecentlyUsedFilesManager.GetLastDirectory("DesignAssessment:UserAttribFile");
            DialogResult result = FileDialog.ShowOpenDialog(null, inDir, "DesignAssessmentFile(*.xml)|*.xml", 10, out attributeFileToProcess);
            if (result == DialogResult.Ok)
            {
              string filename = System.IO.Path.GetFileName(attributeFileToProcess);
              // Only the file name is stored in UserAttributeFile. The full path is kept in
              // attributeFileToProcess for processing.
              SetEntityPropertyCommand.InvokeAndWait(context, entity, "UserAttributeFile", filename);
            }
            else
            {
              // An empty path marks the cancelled dialog so that the processing step below is
              // skipped.
              attributeFileToProcess = ""; //OpenDialog Canceled
            }
          }


          // SolverTarget is still written afterwards even when no file was processed.
          if(attributeFileToProcess != "")
          {
            process.ProcessSelectedFile(context, entity.Container, attributeFileToProcess);         
          }
          //send setSolverTartgetCommand only after sucessfull parsing. This way, if parse fails we don't get a CalcAttribute generated.
          SetEntityPropertyCommand.InvokeAndWait(context, entity, "SolverTarget", memberValue);
          // Returning true reports the edit as handled here.
          return true;     
        }
        else if (memberName == "UserAttributeFile")
        {
          //dont allow any setting here. Only Readonly
          return true;
        }
      }
      // Returned for entities rejected by IsForDA and for any other member name.
      return false;
    }

    #endregion

    /// <summary>
    /// True only when the entity type is "DesignAssessmentSetupSettingsType" and its container's
    /// system type object matches the given solver, physics and analysis types. A missing object
    /// yields false.
    /// </summary>
    private bool IsForDA(IQueryContext context, DataReference entity)
    {
      if (entity.Type == "DesignAssessmentSetupSettingsType")
      {
        SystemTypeObject systemType = Addin.GetDataObject<SystemTypeObject>(context.Project.GetContainerObject(entity.Container, SimulationStringConstants.szMagicKey));
        if (systemType != null && systemType.SolverType == "MELMEDEX" && systemType.PhysicsType == "Customizable" && systemType.AnalysisType == "DesignAssessment" )
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Any platform other than Win32NT is reported as "Linux". The result is compared against each
    /// MenuEntry's Validity strings.
    /// </summary>
    private static string GetCurrentPlatform()
    {
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
      {
        return "Windows";
      }
      else
      {
        return "Linux";
      }
    }

  }
}
