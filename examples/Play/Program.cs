// The host's part of the game: the scene is one object holding GameBootstrap, which builds the
// rest; this runs its frames on the stand-in of Unity and shows what the last frame drew.
// Usage: dotnet run --project examples/Play -- [game arguments] [--frames N] [< input]
// The game reads its own arguments (-freshStart, -servidor URL, -rallefenDemo ...) from the
// command line; --frames N stops after N frames, as if the player closed the window. What the
// player does comes on standard input, a line each, in order:
//   click TEXT   clicks the control showing TEXT, or named TEXT (waiting for it up to 30 s)
//   at X Y       clicks the GUI point X,Y (origin top left, as the printed rectangles)
//   type TEXT    types TEXT
//   key KEY      presses a key (an Input System Key name: B, Escape, F1...)
//   wait N       lets N frames pass
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

static class Program
{
    static int Main(string[] args)
    {
        int frames = int.MaxValue;
        int at = Array.IndexOf(args, "--frames");
        if (at >= 0 && at + 1 < args.Length) frames = int.Parse(args[at + 1]);

        Host.Start<GameBootstrap>();
        if (Console.IsInputRedirected)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null && !Host.HasQuit)
                if (!Play(line.Trim())) { Console.Error.WriteLine("no se pudo: " + line); return 1; }
        }
        if (!Host.RunUntilQuit(Math.Max(0, frames - Host.Frame)))
        {
            Application.Quit();     // the window closes: OnApplicationQuit runs and the game saves
            Host.RunUntilQuit(600); // (signed in, the house goes to the account first)
        }

        Console.WriteLine($"-- frame {Host.Frame}: what the screen shows --");
        foreach (GuiItem item in Host.Gui)
            if (!string.IsNullOrEmpty(item.Text)) Console.WriteLine(item);
        return 0;
    }

    static bool Play(string line)
    {
        string verb = line.Split(' ')[0], rest = line.Substring(verb.Length).Trim();
        switch (verb)
        {
            case "click":
                if (!Host.RunUntil(() => Host.Gui.Any(i => (i.Text == rest || i.Name == rest) && i.Enabled), 1800)) return false;
                Host.ClickGui(Host.Gui.Last(i => (i.Text == rest || i.Name == rest) && i.Enabled));
                Host.RunFrames(2);
                return true;
            case "at":
                string[] xy = rest.Split(' ');
                Host.ClickGui(new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture)));
                Host.RunFrames(2);
                return true;
            case "type": Host.TypeText(rest); Host.RunFrames(2); return true;
            case "key": Host.PressKey(Enum.Parse<Key>(rest, true)); Host.RunFrames(2); return true;
            case "wait": Host.RunFrames(int.Parse(rest)); return true;
            default: return line.Length == 0 || line.StartsWith("#");
        }
    }
}
