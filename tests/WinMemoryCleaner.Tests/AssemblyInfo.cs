// The tests point environment variables (TMPDIR, XDG_DATA_HOME, XDG_CONFIG_HOME) at their own folders: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
