// Stand-in for the game, Hero.exe, which can't be had here: it writes the arguments it got and the
// Server.ini it finds beside it into Hero.log there, then exits.
using System;
using System.IO;

static class Hero
{
    static void Main(string[] args)
    {
        string pasta = AppDomain.CurrentDomain.BaseDirectory;
        string ini = Path.Combine(pasta, "Server.ini");
        File.WriteAllText(Path.Combine(pasta, "Hero.log"), "argumentos: " + string.Join(" ", args) + "\r\n" +
            (File.Exists(ini) ? File.ReadAllText(ini) : "sem Server.ini\r\n"));
    }
}
