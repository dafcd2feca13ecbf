/*
 * Wraps the example's shell so tests can drive it with text commands. Prompt answers come from a
 * queue, and output goes to a string buffer. Do and Journal run a batch of command lines and
 * return only what that batch printed or added to the static Workbench journal. Tests share that
 * static Workbench state, so the assembly attribute below turns off xUnit's parallel test runs to
 * keep one test's journal entries out of another's.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Example;
using Melmedex.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Simulation.GUI.Tests
{
    /// <summary>The example's shell on a fresh host, with the answers to the host's prompts queued per command.</summary>
    public sealed class Bench
    {
        readonly Answers answers = new Answers();
        readonly StringWriter output = new StringWriter();

        /// <summary>
        /// Passing load false leaves the shell unloaded, so the caller decides when to call
        /// Shell.Load.
        /// </summary>
        public Bench(bool load = true)
        {
            Shell = new Shell(answers, output);
            if (load)
                Shell.Load();
        }

        public Shell Shell { get; }

        /// <summary>Runs the command lines and returns what they printed.</summary>
        public string Do(string lines, params string[] answerLines)
        {
            foreach (var a in answerLines)
                answers.Lines.Enqueue(a);
            // The buffer's length is recorded before running, so only this batch's text comes
            // back: if 120 characters were already written, the result is Substring(120).
            int start = output.GetStringBuilder().Length;
            // Trimming each line also drops the '\r' that a "\r\n" line ending leaves after
            // splitting on '\n'.
            foreach (var line in lines.Split('\n'))
                Shell.Execute(line.Trim());
            return output.ToString().Substring(start);
        }

        /// <summary>The journal lines written by the command lines.</summary>
        public List<string> Journal(string lines, params string[] answerLines)
        {
            // Same offset idea as Do, applied to the journal: entries before this count are
            // skipped.
            int start = Workbench.Journal.Count;
            Do(lines, answerLines);
            return Workbench.Journal.Skip(start).ToList();
        }

        /// <summary>
        /// Takes the first entity of the given type in the cell, so First throws when the cell has
        /// none.
        /// </summary>
        public static object Property(string system, string cell, string entity, string member)
            => DataModelHelper.GetProperty<object>(null, Workbench.Cell(system, cell).Entities.First(e => e.Type == entity), member);

        sealed class Answers : TextReader
        {
            public readonly Queue<string> Lines = new Queue<string>();

            /// <summary>
            /// An empty queue yields null, the usual end-of-input result of ReadLine.
            /// </summary>
            public override string ReadLine() => Lines.Count > 0 ? Lines.Dequeue() : null;
        }
    }
}
