// The start: does the host's part, then plays the lines a user types (see README).
using System;

Round.LoadPlugin();
var round = new Round();
Array.ForEach(round.Status(), Console.WriteLine);
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    Console.Write(round.Play(line));
    Array.ForEach(round.Status(), Console.WriteLine);
}
