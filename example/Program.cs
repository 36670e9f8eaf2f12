// Starts the game: dotnet run --project example [dataFolder] [resourcesFolder], then one action a line.
using System;
using System.IO;

string data = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
string resources = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "Resources");
Directory.CreateDirectory(data);
var scene = new Scene(data, resources);
Console.WriteLine(scene.Status());
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine(scene.Do(line));
}
scene.Quit();
