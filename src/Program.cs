/*
 * Reads the config, then validates when the first argument is validate and applies the patch
 * otherwise; any exception is printed with its stack trace, and the console waits for a key before
 * closing.
 */
using System;

namespace Pal5Q_MOD {
    internal class Program {
        private static void Main(string[] args) {
            try {
                Console.WriteLine("Reading config...");
                FileManager.ParseConfig();
                if (args.Length > 0 && args[0] == "validate") {
                    Console.WriteLine("Validating...");
                    FileManager.Validate();
                } else {
                    Console.WriteLine("Applying modification...");
                    FileManager.ModifyFile();
                }
                Console.WriteLine("Finished.");
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }
    }
}
