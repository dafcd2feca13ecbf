/*
 * Runs the simulation GUI add-in against the static Workbench, one text command at a time. The
 * constructor starts the workbench and points its input and output here, Load creates the add-in
 * that Unload later unloads, and Execute drives everything in between. Execute records the project
 * description, journal count and message count, hands the words to Run, then prints what differs.
 * A command therefore reports its effect even when it throws partway. Run maps each command to a
 * Workbench call or to a helper: Editor starts or stops a model's editor, Event builds an event to
 * publish and Describe formats a property row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Addins;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Events;
using Melmedex.Host;
using Melmedex.ProjectSchematic;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.UI.Interfaces;

namespace Melmedex.Example
{
    /// <summary>
    /// Does the workbench's part for the simulation GUI add-in: loads it, then runs one command per
    /// line and prints what each command changed (project lines, journal lines, messages).
    /// </summary>
    public sealed class Shell
    {
        /// <summary>
        /// Printed as is by the help command; the cell names listed for select are the ones
        /// Workbench.Cell and Editor look up.
        /// </summary>
        const string Help = @"commands:
  system <name> <analysis> <physics> <solver> [enhanced] [assembly]   add a system
  link <from> <to>             the solution of <from> feeds the setup of <to>
  share <from> <to>            the geometry and model of <to> are shared from <from>
  select [system [cell]]       select a system, one of its cells (Geometry, Model, EnhancedModel, Setup, Solution, Results) or nothing
  menu                         show the context menu of the selection
  run <name>                   run an operation by class name, or a menu entry by its name
  props                        show the property rows of the selected cell
  prop <member> <value>        set a property of the selected cell through the property view
  set <setting> <value>        set a host setting (set alone lists them)
  state <system> <cell> <state>, pending|dpupdate <system> <cell> on|off
  editor <system> ui|hidden|readonly|busy|free|stop
  dummy <system>               give the system's model a dummy model
  fail refresh|preview <system> <cell>   make that refresh or preview fail
  raise Solve <handler> <id,...> | ForceTableModelUpdate | AfterAcquire <system> <cell>
        | DownstreamContainerAdded|DownstreamContainerRemoved <system> <cell> <system> <cell>
  move <system> <column>       move a system to another column of the schematic
  press <text>                 press the edit button of a Monitor DCS Job property whose cell holds <text>
  icon                         icon and analysis type of the selection
  journal, help, quit";

        readonly TextWriter output;
        /// <summary>
        /// Set by Load; Unload and the quit command use it.
        /// </summary>
        Simulation.GUI.Addin addin;

        public Shell(TextReader input, TextWriter output)
        {
            this.output = output;
            // The workbench is started before its Input and Output are assigned.
            Workbench.Start();
            Workbench.Input = input;
            Workbench.Output = output;
        }

        /// <summary>Loads the add-in as the workbench does: Addin.Load, then IDefineGui.Load.</summary>
        public void Load()
        {
            addin = new Simulation.GUI.Addin();
            addin.Load(new AddinLoadContext());
            ((IDefineGui)addin).Load(new GuiDefineContext());
            output.WriteLine("loaded Melmedex.Simulation.GUI: " + Workbench.Operations.Count + " operations registered");
        }

        public void Unload()
        {
            addin.Unload(new AddinUnloadContext());
            output.WriteLine("unloaded Melmedex.Simulation.GUI");
        }

        /// <summary>Runs one command line; false once the user quits.</summary>
        public bool Execute(string line)
        {
            // Runs of spaces count as one separator, so arguments can't contain spaces unless a
            // command rejoins them with Rest.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # print nothing, not even a diff.
            if (words.Length == 0 || words[0].StartsWith("#"))
                return true;
            // The project description is taken before and after the command so that Execute can
            // print the changed lines.
            var before = Workbench.Describe();
            int journal = Workbench.Journal.Count, messages = Workbench.Messages.Count;
            bool goOn = true;
            try
            {
                // Only the command word is lowercased; arguments keep their case, so system and
                // cell names must match exactly.
                goOn = Run(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                // A failing command, including one with too few arguments, prints its message and
                // the shell goes on.
                output.WriteLine("error: " + e.Message);
            }
            var after = Workbench.Describe();
            // Except works on distinct lines, so a changed line prints once as removed and once as
            // added. A line that appears twice before and once after is not reported.
            foreach (var removed in before.Except(after))
                output.WriteLine("- " + removed);
            foreach (var added in after.Except(before))
                output.WriteLine("+ " + added);
            // Only journal entries and messages past the counts taken before the command are
            // printed.
            foreach (var entry in Workbench.Journal.Skip(journal))
                output.WriteLine("journal: " + entry);
            foreach (var message in Workbench.Messages.Skip(messages))
                output.WriteLine("message: " + message);
            return goOn;
        }

        bool Run(string command, string[] a)
        {
            // Rejoins the words from the given index with single spaces: for "run Open in editor",
            // Rest(0) gives "Open in editor".
            string Rest(int from) => string.Join(" ", a.Skip(from));
            // A missing word counts as on, and so does any word but "off": "pending A Model" and
            // "pending A Model yes" both set true.
            bool On(int i) => a.Length <= i || a[i] != "off";
            switch (command)
            {
                case "system":
                    // The flags are found by Contains over every word, so they may come in any
                    // order after the four required words.
                    Workbench.AddSystem(a[0], a[1], a[2], a[3], a.Contains("enhanced"), a.Contains("assembly"));
                    break;
                case "link":
                    Workbench.Link(a[0], a[1]);
                    break;
                case "share":
                    Workbench.Share(a[0], a[1]);
                    break;
                case "select":
                    // Omitted words become null, so "select" alone clears the selection and
                    // "select A" selects the whole system.
                    Workbench.Select(a.Length > 0 ? a[0] : null, a.Length > 1 ? a[1] : null);
                    output.WriteLine(a.Length > 0 ? "selected " + Rest(0) : "selected nothing");
                    break;
                case "menu":
                    output.WriteLine("context menu:");
                    // Each entry prints as "Location > Name [Image] (ClassName), disabled". Any
                    // part whose value is null is left out, and ", disabled" appears only when the
                    // entry is not enabled.
                    foreach (var e in Workbench.ShowContextMenu())
                        output.WriteLine("  " + (e.Location != null ? e.Location + " > " : "") + e.Name + (e.Image != null ? " [" + e.Image + "]" : "")
                            + (e.ClassName != null ? " (" + e.ClassName + ")" : "") + (e.Enabled ? "" : ", disabled"));
                    break;
                case "run":
                    // The whole rest of the line is used, so menu entry names with spaces work.
                    Workbench.Run(Rest(0));
                    break;
                case "props":
                    output.WriteLine("properties:");
                    foreach (var row in Workbench.PropertyRows())
                        output.WriteLine("  " + Describe(row.Spec, row.MemberName, row.Value));
                    break;
                case "prop":
                    // The value is everything after the member name, spaces included.
                    Workbench.SetProperty(a[0], Rest(1));
                    break;
                case "set":
                    if (a.Length == 0)
                        foreach (var s in Workbench.Settings)
                            output.WriteLine("  " + s.Key + " = " + s.Value);
                    else
                        Workbench.Set(a[0], Rest(1));
                    break;
                case "state":
                    // The state name is matched ignoring case; an unknown name throws, and Execute
                    // reports it.
                    Workbench.Cell(a[0], a[1]).State = Enum.Parse<State>(a[2], true);
                    break;
                case "pending":
                    Workbench.Cell(a[0], a[1]).Pending = On(2);
                    break;
                case "dpupdate":
                    Workbench.Cell(a[0], a[1]).DesignPointUpdate = On(2);
                    break;
                case "editor":
                    Editor(Workbench.System(a[0]), a[1]);
                    break;
                case "dummy":
                    Workbench.AddDummyModel(a[0]);
                    break;
                case "fail":
                    var cell = Workbench.Cell(a[1], a[2]);
                    // Any first word other than "refresh" makes the preview fail.
                    if (a[0] == "refresh")
                        cell.FailRefresh = true;
                    else
                        cell.FailPreview = true;
                    break;
                case "raise":
                    Workbench.Publish(Event(a));
                    break;
                case "move":
                    Workbench.MoveSystem(a[0], a[1]);
                    break;
                case "press":
                    // Only rows whose spec type name is MonitorDCSJobSpec are searched for the
                    // text.
                    Workbench.PressEditButton(new MonitorDCSJobSpec().TypeString, Rest(0));
                    break;
                case "icon":
                    var info = new GuiInformationContext(Workbench.SchematicView, Workbench.Context);
                    output.WriteLine("analysis type: \"" + Simulation.GUI.Addin.GetAnalysisType(info) + "\"");
                    // The icon is asked for only when something is selected; the analysis type is
                    // always printed.
                    if (Workbench.SchematicView.GetSelection<object>().Count > 0)
                        output.WriteLine("icon: \"" + Simulation.GUI.Addin.GetSystemIcon(info) + "\"");
                    break;
                case "journal":
                    foreach (var entry in Workbench.Journal)
                        output.WriteLine("  " + entry);
                    break;
                case "help":
                    output.WriteLine(Help);
                    break;
                case "quit":
                    // Quit unloads the add-in here, so Program does not unload it a second time.
                    Unload();
                    return false;
                default:
                    // Unknown commands change nothing, but Execute still prints the diff.
                    output.WriteLine("unknown command " + command + "; help lists the commands");
                    break;
            }
            return true;
        }

        static void Editor(SystemInfo system, string how)
        {
            // The system's Model cell is looked up first, even for busy and free, which use only
            // the editor flag.
            var model = system.Cell("Model").Ref;
            switch (how)
            {
                case "busy":
                case "free":
                    system.Editor.Busy = how == "busy";
                    break;
                case "stop":
                    Simulation.Core.Commands.ExitSimulationEditor.InvokeAndWait(Workbench.Context, model, false);
                    break;
                default:
                    // Any word other than busy, free or stop starts the editor. The third argument
                    // is false only for hidden, the fourth is true only for hidden and the fifth
                    // only for readonly; an unknown word starts it like "ui".
                    Simulation.Core.Commands.StartSimulationEditor.InvokeAndWait(Workbench.Context, model, how != "hidden", how == "hidden", how == "readonly");
                    break;
            }
        }

        static IEvent Event(string[] a)
        {
            switch (a[0])
            {
                case "Solve":
                    // The ids are comma-separated integers: "1,3" gives [1, 3], and a non-number
                    // makes int.Parse throw.
                    return new Event("Solve").Set("CommandContext", Workbench.Context).Set("SolveHandlerName", a[1])
                        .Set("EnvironmentIds", a[2].Split(',').Select(int.Parse).ToList());
                case "AfterAcquire":
                    // These events get the name as topic and "Infrastructure" as source, which the
                    // event manager hands to every observer whatever its filter says.
                    return new Event(a[0], a[0], "Infrastructure").Set("Container", Workbench.Cell(a[1], a[2]).Ref);
                case "DownstreamContainerAdded":
                case "DownstreamContainerRemoved":
                    return new Event(a[0], a[0], "Infrastructure").Set("Container", Workbench.Cell(a[1], a[2]).Ref)
                        .Set("DownstreamContainer", Workbench.Cell(a[3], a[4]).Ref);
                default:
                    // Other names, such as ForceTableModelUpdate, carry no data, so GetData gives
                    // null for every key.
                    return new Event(a[0]);
            }
        }

        static string Describe(DataSpec spec, string member, object value)
        {
            // A string array shows as its items joined with commas; a null value shows as an empty
            // string.
            string shown = value is string[] values ? string.Join(", ", values) : value?.ToString();
            // The member name stands in when the spec has no label: "[Group] Member (Member) =
            // "value"".
            string text = "[" + spec.Group + "] " + (spec.Label ?? member) + " (" + member + ") = \"" + shown + "\"";
            // An option whose label exists and differs prints with it: options A and B with labels
            // Alpha and B give ""A" (Alpha) | "B"".
            if (spec is OptionSpec option)
                text += "; options: " + string.Join(" | ", option.Options.Select((o, i) =>
                    i < option.OptionLabels.Length && option.OptionLabels[i] != o ? "\"" + o + "\" (" + option.OptionLabels[i] + ")" : "\"" + o + "\""));
            return text + (spec.Access == SpecAccess.ReadOnly ? " (read-only)" : "");
        }
    }
}
