using System;
using BoxingSchemaUpdater;

namespace Example
{
    public static class Program
    {
        // Converts the archive named on the command line and prints what Update returns.
        public static void Main(string[] args)
        {
            Console.WriteLine(SchemaUpdater.Update(args[0]));
        }
    }
}
