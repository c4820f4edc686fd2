// Stand-in for the Jellyfin server's entry point: builds the stand-in host and runs it.
var app = JellyfinHost.StandInHost.Build(args); app.Run();
