var app = JellyfinHost.StandInHost.Build(args); app.Run();
