using Xunit;

// Тесты меняют общее состояние (AppInfo, Log, консоль процессов): по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
