// The start: builds the app's scene (AppScene) and runs one frame at start and one after each
// command read from standard input, printing a status line after each. See README.md.
using System;
using System.IO;
using JalreTia.Example;
using UnityEngine;

if (args.Length < 2) {
    Console.Error.WriteLine("usage: dotnet run --project example -- DATA_DIR SERVER_ADDRESS [PICTURE]");
    return 2;
}
Application.persistentDataPath = Directory.CreateDirectory(args[0]).FullName;
AppScene scene = new AppScene(args[1], args.Length > 2 ? args[2] : null);
SceneRunner.Frame();
Console.WriteLine(scene.Status());
string line;
while (!Application.isQuitting && (line = Console.ReadLine()) != null) {
    if (!scene.Run(line)) {
        Console.WriteLine("unknown command: " + line);
        continue;
    }
    SceneRunner.Frame();
    Console.WriteLine(scene.Status());
}
SceneRunner.Teardown();
return 0;
