/*
 * Gives each test run its own data directory, set through VECTORFORGE_DATA_DIR by a module
 * initializer before any test runs, and turns off parallel test execution.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VectorForge.Tests;

static class TestData
{
    /// <summary>
    /// A new GUID for each run keeps runs in separate folders.
    /// </summary>
    public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "vectorforge-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataDirectory() => Environment.SetEnvironmentVariable("VECTORFORGE_DATA_DIR", DataDirectory);
}
