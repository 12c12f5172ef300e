// The tests share process-wide state: the interface language, environment variables that point
// the program at the stand-ins, HOME for the desktop and the user's trusted roots. Collections
// therefore run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
