using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalraRa.Tests
{
    // Starts CalraRa.exe's own Main in this process and returns its exit code and console text.
    static class Runner
    {
        public static int Run(out string output, params string[] args)
        {
            var saved = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return (int)typeof(Property).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(saved);
                output = writer.ToString();
            }
        }
    }
}
