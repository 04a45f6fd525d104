// Starts the kit as a game does, playing the engine's part: dotnet run --project example -- SERVER_URL [IPhonePlayer]
using brameren.SendLog;
using UnityEngine;

Application.platform = args.Length > 1 ? Enum.Parse<RuntimePlatform>(args[1]) : RuntimePlatform.Android;
SendLogKit.Initialize("ExampleGame", "staging", "device-0001", args[0]);
SendLogKit.AddTagSetting("game.*", 10, 1.0, 3, LOGLEVEL.INFO);
SendLogKit.PostLog("score", "1200", "game.play", LOGLEVEL.INFO);
SendLogKit.PostLog("stage cleared", "game.play", LOGLEVEL.WARNING);
SendLogKit.PostLog(new LogData { { "hp", "0" }, { "cause", "fell|off" } }, "game.play", LOGLEVEL.ERROR);
SendLogKit.PostLog("frame took 17 ms", "game.play", LOGLEVEL.DEBUG);
Thread.Sleep(2000);
