/*
 * Lists the programs installed on this machine and prints them as JSON, every field of each entry.
 */
using System;
using GameBlockService;
using Newtonsoft.Json;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine(JsonConvert.SerializeObject(AppRegistryScanner.GetInstalledApplications(), Formatting.Indented));
        }
    }
}
