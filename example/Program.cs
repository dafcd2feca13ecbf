/*
 * Runs the add-in from the console: it loads it, returning 1 if loading throws, then hands each
 * input line to the shell until quit or end of input.
 */
using System;

namespace Melmedex.Example
{
    /// <summary>Starts the host stand-in, loads the add-in and reads commands from standard input.</summary>
    public static class Program
    {
        public static int Main()
        {
            var shell = new Shell(Console.In, Console.Out);
            try
            {
                shell.Load();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("the add-in failed to load: " + e.Message);
                return 1;
            }
            Console.WriteLine("type help for the commands");
            string line;
            // Quit unloads inside the shell, so Unload below runs only at end of input.
            while ((line = Console.ReadLine()) != null)
                if (!shell.Execute(line))
                    return 0;
            shell.Unload();
            return 0;
        }
    }
}
