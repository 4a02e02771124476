using System;

namespace Pal5Q_MOD {
    internal class Program {
        private static void Main(string[] args) {
            try {
                Console.WriteLine("Reading config...");
                FileManager.ParseConfig();
                Console.WriteLine("Applying modification...");
                FileManager.ModifyFile();
                Console.WriteLine("Finished.");
            } catch (Exception e) {
                // Any error from reading the config or writing the file ends up here; the console
                // still waits for a key below.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }
    }
}
