// Stand-in for the game client (WAR.exe), a host program that can't run here: it only says
// that it started, and in which folder, so that the launcher's Play can be tried.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        Console.WriteLine("game client stand-in started in " + Directory.GetCurrentDirectory());
    }
}
