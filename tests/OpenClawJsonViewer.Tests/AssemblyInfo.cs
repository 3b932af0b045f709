// The tests share one UI thread's state (open forms, the clipboard, the history file): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
