/*
 * Stand-in for the site: starts it, e.g. dotnet run --project stubs/Site -- --urls http://127.0.0.1:5080
 */
Valnetix.Site.StandInSite.Create(args).Run();
