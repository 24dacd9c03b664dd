// STAND-IN for the game client, which cannot run here. It records the command line it was
// given and the folder it runs in to engine-started.txt in that folder, then exits.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        string folder = Environment.CurrentDirectory;
        File.WriteAllText(Path.Combine(folder, "engine-started.txt"),
            "args: " + string.Join(" ", args) + "\ncwd: " + folder + "\n");
        return 0;
    }
}
