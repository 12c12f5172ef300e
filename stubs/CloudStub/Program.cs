// Stands in for the product's cloud host: starts the stand-in (CloudStubHost) until stopped.
using CloudStub;

await CloudStubHost.Build(args).RunAsync();
