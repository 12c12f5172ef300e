/*
 * Builds the local host from the command-line arguments and runs it.
 */
using DORVIDEX.Local;

await LocalHost.Create(args).RunAsync();
