// Some tests change the process PATH, which every test that starts a process reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
