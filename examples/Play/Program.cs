// The host's part of the game: the scene is one object holding GameBootstrap, which builds the
// rest; this runs its frames on the stand-in of Unity and shows what the last frame drew.
// Usage: dotnet run --project examples/Play -- [game arguments] [--frames N]
// The game reads its own arguments (-freshStart, -servidor URL, -rallefenDemo ...) from the
// command line; --frames N stops after N frames, as if the player closed the window.
using System;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.StandIn;

static class Program
{
    static int Main(string[] args)
    {
        int frames = int.MaxValue;
        int at = Array.IndexOf(args, "--frames");
        if (at >= 0 && at + 1 < args.Length) frames = int.Parse(args[at + 1]);

        Host.Start<GameBootstrap>();
        if (!Host.RunUntilQuit(frames))
        {
            Application.Quit();     // the window closes: OnApplicationQuit runs and the game saves
            Host.RunFrame();
        }

        Console.WriteLine($"-- frame {Host.Frame}: what the screen shows --");
        foreach (GuiItem item in Host.Gui)
            if (!string.IsNullOrEmpty(item.Text)) Console.WriteLine(item);
        return 0;
    }
}
