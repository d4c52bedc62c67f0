using System;

namespace ObdaNia.Example
{
    // Loads the plug-in, builds the world, then runs one command a line from standard input.
    internal static class Program
    {
        private static void Main()
        {
            var world = new World(World.LoadPlugin());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                world.Do(line);
            }
        }
    }
}
