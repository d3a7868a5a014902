// Stand-in for the JallaRen backend: dotnet run --project stubs/JallaRenApi --urls http://127.0.0.1:5080
JallaRen.Stubs.JallaRenApi.Create(args).Run();
