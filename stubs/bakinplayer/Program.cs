// Stand-in for the game player that the launcher starts, not the real engine: it writes the
// arguments it was given, one a line, to player.log beside itself and exits.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player.log"), args);
    }
}
