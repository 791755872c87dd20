using System;
using System.IO;
using HangThatBasket;

// The host's part: builds the apartment, loads the plug-in as the loader does, then plays the
// player's actions, one a line, from the file named as the argument or from standard input.
var apartment = Apartment.Build();
new Plugin().Load();

TextReader actions = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
string line;
while ((line = actions.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    apartment.Do(line);
}
