using System;

// Stand-in for the RensaRix game runtime, which plays the game in the folder it is given.
// It only prints what the launcher handed on: its arguments and its working directory.
internal static class RensaRix
{
    private static void Main(string[] args)
    {
        Console.WriteLine("RensaRix stand-in: args [" + string.Join("] [", args) + "] cwd " + Environment.CurrentDirectory);
    }
}
