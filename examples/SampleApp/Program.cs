// The sample application: `dotnet run --project examples/SampleApp` (README: what to call).
Sample.SampleApplication.Build(args).Run();
