using System;
using UnityEngine;

// The start: both scenes, then one player's action per line of standard input, each followed by a
// frame and the screen. It ends on Quit or at the end of the input.
Game game = Game.Start();
Console.Write(game.Screen());
string line;
while (!Application.HasQuit && (line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    game.Do(line);
    Console.Write(game.Screen());
}
