// Stand-in for the game's launcher, "Play Game.exe" (Motor.ExeLauncher), a host program that is
// not rebuilt here: it only appends its working folder and arguments to abierto.log in that
// folder, so that "open the game" can be seen to happen. stubs/publicar compiles it with mcs.
using System;
using System.IO;

static class PlayGame
{
    static void Main(string[] args)
    {
        string aqui = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(aqui, "abierto.log"), aqui + " | " + string.Join(" ", args) + "\n");
    }
}
