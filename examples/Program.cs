using System;
using System.Linq;
using System.Reflection;

namespace Examples
{
    /// <summary>
    /// Runs the example of the library named by the first argument: the class Examples.NAMEExample.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Type example = args.Length == 0 ? null : Type.GetType("Examples." + args[0] + "Example", false, true);
            if (example == null)
            {
                Console.WriteLine("usage: Examples.exe LIBRARY [args]; LIBRARY is one of: " + string.Join(", ",
                    typeof(Program).Assembly.GetTypes().Where(t => t.Name.EndsWith("Example")).Select(t => t.Name.Replace("Example", ""))));
                return 1;
            }
            example.GetMethod("Run").Invoke(null, new object[] { args.Skip(1).ToArray() });
            return 0;
        }
    }
}
