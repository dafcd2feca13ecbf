/*
 * Reads design assessment menu entries from AttributeTemplate.xml under the Simulation add-in root
 * and uses them to switch a setup's assessment type. DesignAssessmentContextMenuData turns each
 * Attribute element into a MenuEntry, and GetEntryByName filters those entries by the current
 * platform. The three operations follow the same sequence. First they mark the chosen entry
 * through UpdateCheckedItem. Then they hand the attribute file to SetDesignAssessmentFileCommand
 * through SetupDesignAssessmentHelper. Last, under a read lock on the setup container, they look
 * up the first DesignAssessmentSetupSettingsType object and set its SolverTarget and
 * UserAttributeFile properties.
 */
using Melmedex.Addins.Infrastructure;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.Commands.Standard;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.FileManagement;
using Melmedex.Core.Locale;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.Simulation.Core.DataModel.Setup;
using Melmedex.Simulation.Core.DataModel.StringConstants;
using Melmedex.Simulation.GUI;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Standard;
using Melmedex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using ListOperations = Melmedex.Utilities.ListOperations;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// Holds the parsed menu entries and the menu location name, both filled once by the
    /// constructor from the template XML.
    /// </summary>
    public class DesignAssessmentContextMenuData
    {
        /// <summary>
        /// A struct, so reading an element from menuItems yields a copy, and changing that copy
        /// leaves the list unchanged.
        /// </summary>
        public struct MenuEntry
        {
            public string Name, Image, File;
            public float Priority;
            /// <summary>
            /// The RFL fields are filled only when HasRecentFileList is true and its settings
            /// follow as child elements of the next sibling.
            /// </summary>
            public bool bHasRFL;
            public string RFLType, RFLFilter;
            public bool bRFLBrowse;
            public bool bDefaultItem;
            /// <summary>
            /// Platform names split from ValidOn and compared by exact string match against
            /// GetPlatform's "Windows" or "Linux".
            /// </summary>
            public List<string> Validity;

            public void SetImage(string imageName)
            {
                this.Image = imageName;
            }

            /// <summary>
            /// Must run before parsing, because a default struct has null strings and a null
            /// Validity, and the ValidOn case would then throw on AddRange; Priority starts at 1.1
            /// when the XML gives none.
            /// </summary>
            public void Init()
            {
                this.Name = "";
                this.Image = "";
                this.File = "";
                this.Priority = 1.1f;
                this.bHasRFL = false;
                this.RFLType = "";
                this.RFLFilter = "";
                this.bRFLBrowse = false;
                this.bDefaultItem = false;
                this.Validity = new List<string>();
            }
        }

        public List<MenuEntry> menuItems;
        public string BaseMenuName;

        public DesignAssessmentContextMenuData()
        {
            this.menuItems = new List<MenuEntry>();

            string strPath = ApplicationConfiguration.DefaultConfiguration.GetModuleRoot("Addins/Simulation");
            char pathSep = Path.DirectorySeparatorChar;

            XPathDocument xPathDoc = new XPathDocument(strPath + pathSep + "AttributeTemplate.xml");
            XPathNavigator XPNavigator = xPathDoc.CreateNavigator();

            XPathNodeIterator qIterator;
            // Uses the MenuLocation text only when exactly one such node exists; with zero or
            // several it falls back to "Assessment Type", and Current is not read when the count
            // is not one.
            qIterator = XPNavigator.Select("/AttributeTemplates/AttributeList/MenuLocation");
            qIterator.MoveNext();
            this.BaseMenuName = qIterator.Count == 1 ? qIterator.Current.Value : "Assessment Type";

            XPathNodeIterator attrIterator = XPNavigator.Select("/AttributeTemplates/AttributeList/Attribute");
            while (attrIterator.MoveNext())
            {
                MenuEntry attrib = new MenuEntry();
                attrib.Init();
                // Clones the navigator so that walking into the children does not move
                // attrIterator off the current Attribute element.
                XPathNavigator memberNav = attrIterator.Current.Clone();
                memberNav.MoveToFirstChild();
                while (true)
                {
                    switch (memberNav.Name)
                    {
                        case "Default":
                            // Convert.ToBoolean accepts "true" or "false" in any letter case; any
                            // other text throws FormatException out of the constructor.
                            attrib.bDefaultItem = Convert.ToBoolean(memberNav.Value);
                            break;

                        case "Name":
                            attrib.Name = memberNav.Value;
                            break;

                        case "Image":
                            attrib.Image = memberNav.Value;
                            break;

                        case "File":
                            attrib.File = memberNav.Value;
                            break;

                        case "Priority":
                            // Invariant culture makes "1.5" parse as 1.5 whatever the user's
                            // locale decimal separator is.
                            attrib.Priority = (float)Convert.ToDouble(memberNav.Value, CultureInfo.InvariantCulture);
                            break;

                        case "ValidOn":
                            // A value of "Windows,Linux" adds two entries; a repeated ValidOn
                            // element appends to the same list.
                            attrib.Validity.AddRange(memberNav.Value.Split(','));
                            break;

                        case "HasRecentFileList":
                            attrib.bHasRFL = Convert.ToBoolean(memberNav.Value);
                            if (attrib.bHasRFL)
                            {
                                // Steps onto the next sibling and into its first child, then
                                // continue re-enters the switch without calling MoveToNext.
                                // RFLType, RFLFilter and RFLHasBrowse are therefore read from
                                // inside that block, and the loop ends when those children run
                                // out.
                                memberNav.MoveToNext();
                                memberNav.MoveToFirstChild();
                                continue;
                            }
                            break;

                        case "RFLType":
                            attrib.RFLType = memberNav.Value;
                            break;

                        case "RFLFilter":
                            attrib.RFLFilter = memberNav.Value;
                            break;

                        case "RFLHasBrowse":
                            attrib.bRFLBrowse = Convert.ToBoolean(memberNav.Value);
                            break;
                    }

                    if (memberNav.MoveToNext() == false)
                        break;
                }

                // A default entry with no image of its own is shown checked.
                if (attrib.bDefaultItem && attrib.Image == "") attrib.Image = "check";
                this.menuItems.Add(attrib);
            }
        }

        /// <summary>
        /// Returns the first entry whose Name matches and whose Validity lists the current
        /// platform. If none matches, it returns a default MenuEntry without Init, so its strings
        /// and Validity are null.
        /// </summary>
        public MenuEntry GetEntryByName(string name)
        {
            foreach (MenuEntry entry in this.menuItems)
            {
                if (entry.Name == name && entry.Validity.Contains(GetPlatform()))
                    return entry;
            }
            return new MenuEntry();
        }

        public MenuEntry GetEntryByIndex(int idx)
        {
            return this.menuItems[idx];
        }

        public void UpdateCheckedItem(string active)
        {
            // Because MenuEntry is a struct, the code copies each entry into an array, changes the
            // copy, and then replaces the list contents. With names A, B and C and active "B", the
            // images become uncheck, check and uncheck. A name that no entry has unchecks them
            // all.
            MenuEntry[] entries = new MenuEntry[this.menuItems.Count];
            for (int i = 0; i < this.menuItems.Count; i++)
            {
                entries[i] = GetEntryByIndex(i);
                entries[i].Image = entries[i].Name == active ? "check" : "uncheck";
            }

            this.menuItems.Clear();
            this.menuItems.AddRange(entries);
        }

        /// <summary>
        /// Counts entries listing the given platform; the argument is not checked against
        /// GetPlatform.
        /// </summary>
        public int ValidForPlatformCount(string platform)
        {
            int count = 0;
            foreach (MenuEntry attr in this.menuItems)
            {
                if (attr.Validity.Contains(platform)) count++;
            }

            return count;
        }

        private static string GetPlatform()
        {
            // Any platform other than Win32NT is reported as "Linux".
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? "Windows" : "Linux";
        }
    }

    /// <summary>
    /// Shared steps for the design assessment operations: visibility, file handoff, and paths under
    /// the root named by the configured environment variable.
    /// </summary>
    public class SetupDesignAssessmentHelper
    {
        /// <summary>
        /// Shown only for a setup whose system type is the MELMEDEX solver with Customizable
        /// physics and DesignAssessment analysis; any exception is traced and the item is hidden.
        /// </summary>
        public bool ShouldBeVisible(GuiInformationContext guiInformation)
        {
            bool isVisible = false;

            try
            {
                DataContainerReference container = Addin.GetSetupDataContainer(guiInformation.View, guiInformation.QueryContext.Project);

                if (container != null)
                {
                    SystemTypeObject sysData = Addin.GetDataObject<SystemTypeObject>(guiInformation.QueryContext.Project.GetContainerObject(container,
                        SimulationStringConstants.szMagicKey));

                    if (sysData != null && sysData.SolverType == "MELMEDEX" &&
                        sysData.PhysicsType == "Customizable" && sysData.AnalysisType == "DesignAssessment")
                    {
                        isVisible = true;
                    }
                }
            }
            catch (Exception e)
            {
                AddinTracing.WriteLineIf(AddinTracing.ExceptionTracing.TraceExceptions, e.ToString());
            }

            return isVisible;
        }

        /// <summary>
        /// Resolves the setup container from the view and project, then forwards the file to the
        /// overload below.
        /// </summary>
        public void ProcessSelectedFile(GuiOperationContext context, string file)
        {
            DataContainerReference container = Addin.GetSetupDataContainer(context.View, context.Project);
            this.ProcessSelectedFile(context.CommandContext, container, file);
        }

        public void ProcessSelectedFile(IProtectedContext context,
            DataContainerReference container, string file)
        {
            SetDesignAssessmentFileCommand.InvokeAndWait(context, container, file);
        }

        /// <summary>
        /// The trailing slash lets a bare file name be appended directly. If the variable is
        /// undefined, ExpandEnvironmentVariables leaves the %NAME% text in place.
        /// </summary>
        public string GetDefaultAttribFileDirectory()
        {
            string homeDir
                = Environment.ExpandEnvironmentVariables("%" +
                    ApplicationConfiguration.DefaultConfiguration.AwpRootEnvironmentVariableName +
                    "%/aisol/DesignSpace/DSPages/xml/");
            return homeDir;
        }

        /// <summary>
        /// True only when an "asas" directory exists under the expanded root.
        /// </summary>
        public bool IsASASInstalled()
        {
            string awpDir = ApplicationConfiguration.DefaultConfiguration.AwpRootEnvironmentVariableName;

            string awpPath = Environment.ExpandEnvironmentVariables(
                "%" + awpDir + "%/asas");

            return System.IO.Directory.Exists(awpPath);
        }        
    }

    [VisibilityAttribute(AttributeOptions.ProjectEditor |
                         AttributeOptions.Report |
                         AttributeOptions.Metadata)]
    public class DesignAssessmentContextMenu : IGuiOperation, IGuiOperationContainer
    {
        /// <summary>
        /// Name of the menu entry this operation stands for, used for every lookup in Invoke.
        /// </summary>
        public string caller;

        public DesignAssessmentContextMenu(string callingItem)
        {
            this.caller = callingItem;
        }

        void IGuiOperation.Invoke(GuiOperationContext context)
        {
            string userFile = string.Empty;
            SetupDesignAssessmentHelper helper = new SetupDesignAssessmentHelper();

            DesignAssessmentContextMenuData data = Addin.DesignAssessmentContextMenuData;
            data.UpdateCheckedItem(this.caller);

            // A bare name such as "a.xml" has an empty directory part, so it is resolved under
            // GetDefaultAttribFileDirectory. A File value that already has a directory is used as
            // given.
            if (Path.GetDirectoryName(data.GetEntryByName(this.caller).File) == string.Empty)
            {
                userFile = helper.GetDefaultAttribFileDirectory();
                userFile += data.GetEntryByName(this.caller).File;
            }
            else
            {
                userFile = data.GetEntryByName(this.caller).File;
            }

            helper.ProcessSelectedFile(context, userFile);


            // The read lock covers only the lookup of the settings object; the property commands
            // below run after it is released.
            DataContainerReference container = Addin.GetSetupDataContainer(context.View,
                                               context.Project);
            DataReference designAssessmentSetup;
            using (context.CommandContext.ContainerReadLock(container))
            {
                designAssessmentSetup =
                   context.Project.GetDataReferencesByType(container,
                   "DesignAssessmentSetupSettingsType").TryFirst();

            }

            // SolverTarget takes the entry name, and UserAttributeFile is cleared because the file
            // came from the template rather than from the user.
            SetEntityPropertyCommand.InvokeAndWait(context.CommandContext,
               designAssessmentSetup, "SolverTarget", data.GetEntryByName(this.caller).Name);
            SetEntityPropertyCommand.InvokeAndWait(context.CommandContext,
               designAssessmentSetup, "UserAttributeFile", "");
        }

        public void GuiItemCallBack(GuiInformationContext context)
        {
        }
    }

    [VisibilityAttribute(AttributeOptions.ProjectEditor |
                       AttributeOptions.Report |
                       AttributeOptions.Metadata)]
    [RecentlyUsedFilesAttribute("Design Assessment Files", FileFilter = "DesignAssessmentFile(*.xml)|*.xml", HasBrowse = true)]
    public class DesignAssessmentContextMenu2 : RecentlyUsedFilesOperation
    {
        public string caller;

        public DesignAssessmentContextMenu2(string callingItem)
        {
            this.caller = callingItem;
        }

        public override void Invoke(GuiOperationContext context)
        {
            string path = GetPath();
            // Does nothing when GetPath returns a path that does not exist.
            if (File.Exists(path))
            {
                DesignAssessmentContextMenuData data = Addin.DesignAssessmentContextMenuData;
                // Records the file in the recently used list under the entry's RFLType.
                RecentlyUsedFilesManager.AddFile(path,
                        data.GetEntryByName(this.caller).RFLType);

                SetupDesignAssessmentHelper helper = new SetupDesignAssessmentHelper();

                data.UpdateCheckedItem(this.caller);
                helper.ProcessSelectedFile(context, path);

                DataContainerReference container = Addin.GetSetupDataContainer(context.View,
                    context.Project);
                DataReference designAssessmentSetup;

                using (context.CommandContext.ContainerReadLock(container))
                {
                    designAssessmentSetup =
                       context.Project.GetDataReferencesByType(container,
                       "DesignAssessmentSetupSettingsType").TryFirst();

                }
                SetEntityPropertyCommand.InvokeAndWait(context.CommandContext,
                    designAssessmentSetup, "SolverTarget", data.GetEntryByName(this.caller).Name);
                // Only the file name, without its directory, is stored in UserAttributeFile.
                SetEntityPropertyCommand.InvokeAndWait(context.CommandContext,
                    designAssessmentSetup, "UserAttributeFile", Path.GetFileName(path));
            }
        }
    }

    [VisibilityAttribute(AttributeOptions.ProjectEditor |
                         AttributeOptions.Report |
                         AttributeOptions.Metadata)]
    [GuiOperationAttribute("User Defined", ImageName = "uncheck", AllowNestedOperations = true)]
    [ContextMenuAttribute(MenuLocationString = "Assessment Type", Priority = 1.99f)]
    [RecentlyUsedFilesAttribute("Design Assessment Files", FileFilter = "DesignAssessmentFile(*.xml)|*.xml", HasBrowse = true)]
    public class SetDesignAssessmentUserFile : RecentlyUsedFilesOperation
    {
        public override void Invoke(GuiOperationContext context)
        {
            String path = GetPath();
            if (File.Exists(path))
            {
                DesignAssessmentContextMenuData data = Addin.DesignAssessmentContextMenuData;
                RecentlyUsedFilesManager.AddFile(path, "Design Assessment Files");

                SetupDesignAssessmentHelper helper = new SetupDesignAssessmentHelper();

                // "unknown" matches no entry name unless the template defines one, so every entry
                // becomes unchecked.
                data.UpdateCheckedItem("unknown");
                helper.ProcessSelectedFile(context, path);

                DataContainerReference setupContainer = Addin.GetSetupDataContainer(context.View, context.Project);
                DataReference designAssessmentSetup;
                using (context.CommandContext.ContainerReadLock(setupContainer))
                {
                    designAssessmentSetup =
                            context.Project.GetDataReferencesByType(setupContainer,
                            "DesignAssessmentSetupSettingsType").TryFirst();
                }

                SetEntityPropertyCommand.InvokeAndWait(context.CommandContext, designAssessmentSetup, 
                    "SolverTarget", "UserDefined");

                SetEntityPropertyCommand.InvokeAndWait(context.CommandContext, designAssessmentSetup, 
                    "UserAttributeFile", Path.GetFileName(path));
            }
        }
        /// <summary>
        /// Visibility follows SetupDesignAssessmentHelper.ShouldBeVisible for the current setup.
        /// </summary>
        public override void GuiItemCallBack(GuiInformationContext context)
        {
            SetupDesignAssessmentHelper helper = new SetupDesignAssessmentHelper();
            context.Visible = helper.ShouldBeVisible(context);
        }
    }
}
